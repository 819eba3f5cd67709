using System.ServiceModel;
using System;

namespace Dratavo.FenlaLia.Common
{
    public static class CServiceExtension
    {
        /// <summary>
        /// Aborts a Faulted channel and otherwise does nothing unless the channel is Opened.
        /// Communication and timeout errors from Close are swallowed, and other errors are rethrown.
        /// </summary>
        public static void CloseConnection(this ICommunicationObject myServiceClient)
        {
            if (myServiceClient.State != CommunicationState.Opened)
            {
                if (myServiceClient.State == CommunicationState.Faulted)
                    myServiceClient.Abort();
                return;
            }

            try
            {
                myServiceClient.Close();
            }
            catch (System.ServiceModel.CommunicationException)
            {
            }
            catch (System.TimeoutException)
            {
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // In every case, a channel left in neither Closing nor Closed, such as Faulted, is
                // aborted.
                if ((myServiceClient.State != System.ServiceModel.CommunicationState.Closing) &&
                    (myServiceClient.State != System.ServiceModel.CommunicationState.Closed))
                {
                    myServiceClient.Abort();
                }
            }
        }
    }
}
