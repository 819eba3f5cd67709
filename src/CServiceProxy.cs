using System;
using System.Linq;
using System.Text;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml;
using System.Net;
using System.Security;
using System.Web.Services;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using Dratavo.FenlaLia.Common.ClientService;
using Dratavo.FenlaLia.Common.ClientRegistrationService;
using Dratavo.FenlaLia.Common.ClientBackupService;
using Dratavo.ClientService.Models;
using Dratavo.FenlaLia.Enumerations;
using Dratavo.DownloadSecurity.Tokens;

namespace Dratavo.FenlaLia.Common
{
	/// <summary>
	/// Provider of common functions for web service communication.
	/// </summary>
	public class CServiceProxy : BaseSingleton<CServiceProxy>
	{
		#region Static/Constant Variables
		public delegate T CallDelegate<T>(CClientServiceClient client);

		private static readonly Uri _soapClientServiceUri = new Uri(CClientServiceConstants.ServiceHost + "CClientService.svc/Soap12");
		private static readonly Uri _binaryClientServiceUri = new Uri(CClientServiceConstants.ServiceHost + "CClientService.svc/Binary");
		private static readonly Uri _registrationServiceUri = new Uri(CClientServiceConstants.ServiceHost + "CClientRegistrationService.svc");
		private static readonly Uri _backupServiceUri = new Uri(CClientServiceConstants.ServiceHost + "CClientBackupService.svc");
		#endregion

		private object _shutdownLock = new object();
		private object _callLock = new object();

		/// <summary>
		/// Creates the CServiceProxy
		/// </summary>
		public CServiceProxy()
		{
			//Initialize local members
			this.IsConnected = false;

			this.ServiceConnected += new EventHandler(CServiceProxy_ServiceConnected);
			this.ServiceDisconnected += new EventHandler<CEventArgs<bool, string>>(CServiceProxy_ServiceDisconnected);
		}

		#region Event Handlers
		private void CServiceProxy_ServiceDisconnected(object sender, CEventArgs<bool> e)
		{
			this.IsConnected = false;
		}

		private void CServiceProxy_ServiceConnected(object sender, EventArgs e)
		{
			this.IsConnected = true;
		}
		#endregion

		#region Events
		/// <summary>
		/// The connection to the web service has been closed, either by logging out or by a failure.
		/// </summary>
		public event EventHandler<CEventArgs<bool, string>> ServiceDisconnected;

		/// <summary>
		/// Authentication activity has been completed.
		/// </summary>
		public event EventHandler ServiceConnected;
		#endregion

		#region Authentication Properties
		/// <summary>
		/// User's username
		/// </summary>
		public string Username { get; set; }

		private string _encryptedPassword;

		/// <summary>
		/// User's encrypted password
		/// </summary>
		public string EncryptedPassword
		{
			get
			{ return _encryptedPassword; }
			set
			{
				if (_encryptedPassword != value)
				{
					_encryptedPassword = value;
					if (!String.IsNullOrEmpty(value))
						_plainTextPassword = CClientLogin.DecryptLocalString(value);
					else
						_plainTextPassword = String.Empty;
				}
			}
		}

		private string _plainTextPassword;

		/// <summary>
		/// User's plain text password
		/// </summary>
		public string PlainTextPassword
		{
			get
			{ return _plainTextPassword; }
			set
			{
				if (_plainTextPassword != value)
				{
					_plainTextPassword = value;
					_encryptedPassword = CClientLogin.EncryptLocalString(value);
				}
			}
		}

		/// <summary>
		/// User's ID
		/// </summary>
		public int UserID { get; set; }

		/// <summary>
		/// User's session ID
		/// </summary>
		public string SessionID { get; set; }

		/// <summary>
		/// Subscription Token
		/// </summary>
		public int SubscriptionToken { get; set; }

		private bool _isPremium;

		/// <summary>
		/// Whether the user effectively has premium status.
		/// </summary>
		public bool IsPremium
		{
			get
			{ return _isPremium; }
			set
			{
				if (_isPremium != value)
				{
					_isPremium = value;
					OnPropertyChanged("IsPremium");
				}
			}
		}

		private bool _isSubscribed;

		/// <summary>
		/// Whether the user actually holds a premium subscription.
		/// </summary>
		public bool IsSubscribed
		{
			get
			{ return _isSubscribed; }
			set
			{
				if (_isSubscribed != value)
				{
					_isSubscribed = value;
					OnPropertyChanged("IsSubscribed");
				}
			}
		}
		#endregion

		#region Authentication Functions
		/// <summary>
		/// Logs the user in with the provided username and password, possibly re-establishing the connection.
		/// </summary>
		public CLoginResult LoginUser()
		{
			try
			{
				Reconnect();
				var sessionInfo = _serviceClient.GetCurrentSession();
				UserID = sessionInfo.UserID;
				SessionID = sessionInfo.SessionID;
				IsPremium = sessionInfo.EffectivePremiumStatus;
				IsSubscribed = sessionInfo.ActualPremiumStatus;
				SubscriptionToken = sessionInfo.SubscriptionToken;

				if (Username.ToLowerInvariant() == "sampleuser")
				{
					IsPremium = false;
				}

				var loginResult = new CLoginResult()
				{
					IsSuccessful = true,
					Status = EAuthenticationStatus.Successful
				};

				this.ServiceConnected(null, null);

				return loginResult;
			}

			catch (Exception ex)
			{
				int statusInteger = -1;
				if (Int32.TryParse(ex.Message, out statusInteger))
				{
					var failureStatus = (EAuthenticationStatus)statusInteger;
					Logger.Log("Login - Authentication Failure: {0}", ELogLevel.INFO, failureStatus.ToString());
				}
				else
				{
					Logger.Log("Login - Unhandled Exception! Details: {0}", ELogLevel.FATAL, ex.CompleteDetails());
				}
				return CLoginResult.GetFromException(ex);
			}
		}
		#endregion

		#region Connection Status
		/// <summary>
		/// Has a connection previously been made to the webservice.
		/// </summary>
		public bool IsConnected { get; set; }

		/// <summary>
		/// Whether an Internet connection is currently available.
		/// </summary>
		private bool IsConnectionAvailable
		{
			get
			{
				try
				{
					using (TcpClient testClient = new TcpClient("www.google.com", 80))
					{
						testClient.Close();
						return true;
					}
				}
				catch
				{
					return false;
				}
			}
		}
		#endregion

		#region Service Client Explosition

		private CClientServiceClient Client
		{
			get
			{
				// If we aren't conncted, we need to attempt to connect.
				if (_serviceClient == null)
				{
					Reconnect();
				}

				return _serviceClient;
			}
		}

		private CClientServiceClient _serviceClient;

		/// <summary>
		/// Safely attempts to call on the remote Dratavo Service Client, while handling all possible disconnection and fault issues.
		/// Will rethrow the original exception if it is not a communication exception.
		/// Will rethrow a failed communication exception if the re-connection fails.
		/// </summary>
		/// <typeparam name="T">The expected return type of the service method being called.</typeparam>
		/// <param name="call">The delegate call to the remote service method.</param>
		/// <returns>The return value of the service method being called.</returns>
		public T TryCall<T>(CallDelegate<T> call)
		{
			return TryCall<T>(call, 2);
		}

		/// <summary>
		/// Safely attempts to call on the remote Dratavo Service Client, while handling all possible disconnection and fault issues.
		/// Will rethrow the original exception if it is not a communication exception.
		/// Will rethrow a failed communication exception if the re-connection fails.
		/// </summary>
		/// <typeparam name="T">The expected return type of the service method being called.</typeparam>
		/// <param name="call">The delegate call to the remote service method.</param>
		/// <param name="attemptLimit">The max number of calls we should attempt.</param>
		/// <returns>The return value of the service method being called.</returns>
		public T TryCall<T>(CallDelegate<T> call, int attemptLimit)
		{
			T val = default(T);

			// Manage the number of attempts.
			int attempts = 0;

			while (true)
			{
				attempts++;

				if (attempts > attemptLimit)
				{
					break;
				}

				try
				{
					// The one client is shared by every thread, and Mono's client fills its table of
					// serializers on an operation's first use without a lock: calls go one at a time.
					lock (_callLock)
						val = call(Client);
				}

				catch (FaultException ex)
				{
					Logger.Log("Service Proxy - Fault Exception! Details: {0}", ELogLevel.INFO, ex.CompleteDetails());

					// Check if the fault message is a status code:
					int statusInteger = -1;
					if (Int32.TryParse(ex.Message, out statusInteger))
					{
						EAuthenticationStatus faultStatus = (EAuthenticationStatus)statusInteger;
						switch (faultStatus)
						{
							// By default, all users will be logged out.
							default:
							case EAuthenticationStatus.AlreadyLoggedIn:
							case EAuthenticationStatus.CouldNotControlPremiumSubscription:
							case EAuthenticationStatus.InvalidCredentials:
							case EAuthenticationStatus.InvalidEmail:
							case EAuthenticationStatus.InvalidUsername:
							case EAuthenticationStatus.NoSubscriptionControl:
							case EAuthenticationStatus.NonPremiumSubscription:
							case EAuthenticationStatus.NotLoggedIn:
							case EAuthenticationStatus.ProductNotFound:
							case EAuthenticationStatus.UnknownErrorTryAgainLater:
							case EAuthenticationStatus.UserNotFound:
							case EAuthenticationStatus.UsernameOrEmailNotSet:
								throw;
						}
					}
					else
					{
						if (attempts >= attemptLimit)
						{
							throw;
						}
						continue;
					}
				}

				catch (EndpointNotFoundException e)
				{
					if (!IsConnectionAvailable)
					{
						Logger.Log("Service Proxy - An active Internet connection is not currently available.", ELogLevel.INFO);
						throw;
					}
					else
					{
						Disconnect(e, false, "Your connection to the FenlaLia web service has been lost. Please check the status of your Internet connection.");
						throw;
					}
				}
				catch (CommunicationException ex)
				{
					if (!IsConnectionAvailable)
					{
						Logger.Log("Service Proxy - An active Internet connection is not currently available.", ELogLevel.INFO);
						throw;
					}

					Logger.Log("Service Proxy - Communication Exception! Details: {0}", ELogLevel.INFO, ex.CompleteDetails());

					// Attempt the connection again
					// Are we fatal? If so, we've already done everything we can.
					if (attempts >= attemptLimit)
					{
						throw;
					}

					this.Reconnect();
					continue;
				}

				// Unexpected exception - rethrow.
				catch (Exception e)
				{
					Logger.Log("Service Proxy - Unknown Exception! Details: {0}", ELogLevel.INFO, e.CompleteDetails());
					throw;
				}

				// We did it!
				return val;
			}

			// We failed to do it.
			return val;
		}
		#endregion

		#region Logout
		/// <summary>
		/// Logs the current user out of the client.
		/// </summary>
		public void Logout()
		{
			Logger.Log("Login - User Logged Out", ELogLevel.INFO);

			// Disconnect our service client and notify the application.
			Disconnect(null, true, "Logging Out");
		}
		#endregion

		#region Disconnect
		private void Disconnect(Exception ex, bool isLoggingOut, int reasonCode)
		{
			var status = (EAuthenticationStatus)reasonCode;
			string messageBase = "Your connection to the FenlaLia web service has been disconnected for the following reason:\r\n\r\n";

			string message = null;

			switch (status)
			{
				case EAuthenticationStatus.InvalidPassword:
					message = messageBase + "Your password is no longer valid";
					break;

				case EAuthenticationStatus.InvalidEmail:
					message = messageBase + "Your e-mail address is no longer valid";
					break;

				case EAuthenticationStatus.InvalidUsername:
					message = messageBase + "Your username is no longer valid";
					break;

				case EAuthenticationStatus.ExpiredPremium:
					message = "Due to a change in the status of your Dratavo Premium subscription, you have been automatically logged out.\r\n\r\nPlease check that it has not expired at: http://www.addonvendor.example/Premium";
					break;

				case EAuthenticationStatus.NoLongerPremium:
					message = "Due to a change in the status of your Dratavo Premium subscription, you have been automatically logged out.\r\n\r\nIf you recently subscribed to Dratavo Premium, simply log back in to receive Dratavo Premium benefits.\r\n\r\nIf you have had a Dratavo Premium subscription for a while, please check that it has not expired at: http://www.addonvendor.example/Premium";
					break;

				//do not edit messageBase variable
				default:
					message = messageBase + ex.Message;
					break;
			}

			this.Disconnect(ex, isLoggingOut, message);
		}

		/// <summary>
		/// Safely disconnects from the FenlaLia Web Service, logging out the user and
		/// notifying Dratavo that they are no longer connected.  Can be seeded with an exception,
		/// which will notify the user of a failure.
		/// </summary>
		/// <param name="ex">The exception causing the disconnection.</param>
		/// <param name="isLoggingOut">Determines whether or not the user has manually chosen to log out.</param>
		private void Disconnect(Exception ex, bool isLoggingOut, string reason)
		{
			if (this.IsConnected)
			{
				this.ServiceDisconnected(null, new CEventArgs<bool, string>(isLoggingOut, reason));
			}

			if (ex != null)
			{
				Logger.Log("Service Disconnection! Details: {0}", ELogLevel.FATAL, ex.CompleteDetails());
			}

			// Close down our connections, and set it for reconnection:
			CloseConnection();
		}

		/// <summary>
		/// Determines whether the service client or the given exception indicates a faulted connection that needs re-establishing.
		/// </summary>
		/// <param name="ex"></param>
		/// <returns></returns>
		private bool ConnectionIsFaulted(CommunicationException ex)
		{
			// If the client is in a faulted state, we aren't connected to the
			// server at all. We must re-establish the connection before
			// we can make any further calls.
			if (this._serviceClient == null ||
				this._serviceClient.InnerChannel == null ||
				this._serviceClient.InnerChannel.State == CommunicationState.Faulted ||
				this._serviceClient.InnerChannel.State == CommunicationState.Closed)
			{
				return true;
			}

			// If the inner exception is any of the following, reconnecting
			// will usually fix the problem.
			if (ex.GetBaseException() is FaultException ||
				ex.GetBaseException() is CommunicationObjectFaultedException ||
				ex is CommunicationObjectAbortedException)
			{
				return true;
			}

			return false;
		}
		#endregion

		#region Backup Client
		/// <summary>
		/// This function will return an instance of the backup service client
		/// </summary>
		/// <returns></returns>
		public static CClientBackupServiceClient GetBackupServiceClient()
		{
			Uri _serviceUri = _backupServiceUri;
			Logger.Log("Creating new WCF client for endpoint at: '{0}'", ELogLevel.INFO, _serviceUri.AbsoluteUri);

			BasicHttpBinding _httpBinding = GetDefaultBasicHttpBinding();

			//Create the client proxy
			CClientBackupServiceClient client = new CClientBackupServiceClient(_httpBinding, new EndpointAddress(_serviceUri));
			client.ChannelFactory.Endpoint.Behaviors.Add(new CAuthTokenExtension());
			Logger.Log("WCF client has been created for endpoint at: '{0}'", ELogLevel.INFO, _serviceUri.AbsoluteUri);

			return client;
		}

		/// <summary>
		/// This function will execute a backup save to the webservice
		/// </summary>
		/// <param name="fingerprint"></param>
		/// <param name="instanceID"></param>
		/// <param name="stream"></param>
		public void SaveBackup(Int64 fingerprint, Int32 instanceID, Int32 screenHeight, Int32 screenWidth, Stream stream)
		{
			using (CClientBackupServiceClient client = GetBackupServiceClient())
			{
				client.SaveUserBackup(fingerprint, instanceID, screenHeight, screenWidth, CServiceProxy.Instance.SessionID, stream);
			}
		}
		#endregion

		#region Client Service Client

		/// <summary>
		/// Returns a SOAP12 client service client.
		/// </summary>
		/// <returns>New CClientServiceClient pointed at SOAP12 endpoint.</returns>
		public static CClientServiceClient GetSoapClientServiceClient()
		{
			Uri _serviceUri = _soapClientServiceUri;
			string secureClientServicePassword = CClientLogin.EncryptOutgoingString(CServiceProxy.Instance.PlainTextPassword);
			Logger.Log("Creating new WCF client for endpoint at: '{0}'", ELogLevel.INFO, _serviceUri.AbsoluteUri);

			//Set the credential thing
			CAuthToken.Outgoing = new CAuthToken(CServiceProxy.Instance.Username, secureClientServicePassword);

			//Set the Message headers thing
			WSHttpBinding _httpBinding = GetDefaultWSHttpBinding();

			//Create the client proxy
			CClientServiceClient client = new CClientServiceClient(_httpBinding, new EndpointAddress(_serviceUri));
			client.ChannelFactory.Endpoint.Behaviors.Add(new CAuthTokenExtension());
			Logger.Log("WCF client has been created for endpoint at: '{0}'", ELogLevel.INFO, _serviceUri.AbsoluteUri);

			return client;
		}

		/// <summary>
		/// Returns a client service client with a binary encoded message over HTTP. This is a workaround for a wcf bug which limits strings and arrays to 16384 in soap messages.
		/// </summary>
		/// <returns>New CClientServiceClient pointed at the binary endpoint.</returns>
		public static CClientServiceClient GetBinaryClientServiceClient()
		{
			Uri _serviceUri = _binaryClientServiceUri;
			Logger.Log("Creating new WCF client for endpoint at: '{0}'", ELogLevel.INFO, _serviceUri.AbsoluteUri);
			string secureClientServicePassword = CClientLogin.EncryptOutgoingString(CServiceProxy.Instance.PlainTextPassword);

			//Set the credential thing
			CAuthToken.Outgoing = new CAuthToken(CServiceProxy.Instance.Username, secureClientServicePassword);

			//Set the Message headers thing
			CustomBinding _httpBinding = GetBinaryHttpBinding();

			//Create the client proxy
			CClientServiceClient client = new CClientServiceClient(_httpBinding, new EndpointAddress(_serviceUri));
			client.ChannelFactory.Endpoint.Behaviors.Add(new CAuthTokenExtension());
			Logger.Log("WCF client has been created for endpoint at: '{0}'", ELogLevel.INFO, _serviceUri.AbsoluteUri);

			return client;
		}

		/// <summary>
		/// Returns a client registration service client.
		/// </summary>
		/// <returns>New CClientRegistrationServiceClient pointed at the generic endpoint.</returns>
		public static CClientRegistrationServiceClient GetRegistrationServiceClient()
		{
			Uri _serviceUri = _registrationServiceUri;
			Logger.Log("Creating new WCF client for endpoint at: '{0}'", ELogLevel.INFO, _serviceUri.AbsoluteUri);

			//Set the endpoint properties
			WSHttpBinding _httpBinding = GetDefaultWSHttpBinding();

			//Create the client proxy
			CClientRegistrationServiceClient client = new CClientRegistrationServiceClient(_httpBinding, new EndpointAddress(_serviceUri));
			Logger.Log("WCF client has been created for endpoint at: '{0}'", ELogLevel.INFO, _serviceUri.AbsoluteUri);

			return client;
		}
		#endregion

		#region Common Service Client Methods

		private static XmlDictionaryReaderQuotas GetDefaultReaderQuotas()
		{
			return new XmlDictionaryReaderQuotas
			{
				MaxArrayLength = 16384, // 16K
				MaxBytesPerRead = 4096,
				MaxNameTableCharCount = 16384,
				MaxDepth = 64,
				MaxStringContentLength = 640000, // 640K
			};
		}

		private static CustomBinding GetBinaryHttpBinding()
		{
			// Added to fix the ridiculous WCF upload/download limitation for soap clients.
			CustomBinding _httpBinding = new CustomBinding();
			_httpBinding.CloseTimeout = TimeSpan.FromSeconds(10);
			_httpBinding.OpenTimeout = TimeSpan.FromSeconds(10);
			_httpBinding.ReceiveTimeout = TimeSpan.FromMinutes(1);
			_httpBinding.SendTimeout = TimeSpan.FromMinutes(1);

			BinaryMessageEncodingBindingElement _element = new BinaryMessageEncodingBindingElement();
			_element.ReaderQuotas.MaxArrayLength = 16384;
			_element.ReaderQuotas.MaxBytesPerRead = 4096;
			_element.ReaderQuotas.MaxNameTableCharCount = 16384;
			_element.ReaderQuotas.MaxDepth = 64;
			_element.ReaderQuotas.MaxStringContentLength = 640000;

			_httpBinding.Elements.Add(_element);

			HttpTransportBindingElement _httpElement = new HttpTransportBindingElement();
			_httpElement.AuthenticationScheme = System.Net.AuthenticationSchemes.Anonymous;
			_httpElement.MaxBufferPoolSize = 524288;
			_httpElement.MaxReceivedMessageSize = Int32.MaxValue;
			_httpElement.MaxBufferSize = Int32.MaxValue;
			_httpElement.AllowCookies = false;
			_httpElement.HostNameComparisonMode = System.ServiceModel.HostNameComparisonMode.StrongWildcard;
			_httpElement.TransferMode = System.ServiceModel.TransferMode.Buffered;

			_httpBinding.Elements.Add(_httpElement);

			return _httpBinding;
		}

		private static WSHttpBinding GetDefaultWSHttpBinding()
		{
			XmlDictionaryReaderQuotas _readerQuotas = GetDefaultReaderQuotas();

			WSHttpBinding _httpBinding = new WSHttpBinding(SecurityMode.None, false);
			_httpBinding.AllowCookies = false;
			_httpBinding.CloseTimeout = TimeSpan.FromSeconds(10);
			_httpBinding.OpenTimeout = TimeSpan.FromSeconds(10);
			_httpBinding.ReceiveTimeout = TimeSpan.FromMinutes(1);
			_httpBinding.SendTimeout = TimeSpan.FromMinutes(1);
			_httpBinding.UseDefaultWebProxy = true;
			_httpBinding.BypassProxyOnLocal = false;
			_httpBinding.TransactionFlow = false;
			_httpBinding.HostNameComparisonMode = System.ServiceModel.HostNameComparisonMode.StrongWildcard;
			_httpBinding.MaxBufferPoolSize = 524288;
			_httpBinding.MaxReceivedMessageSize = 2097152;
			_httpBinding.MessageEncoding = WSMessageEncoding.Text;
			_httpBinding.TextEncoding = System.Text.Encoding.UTF8;
			_httpBinding.ReaderQuotas = _readerQuotas;
			_httpBinding.Security.Message.EstablishSecurityContext = false;
			_httpBinding.Security.Message.ClientCredentialType = MessageCredentialType.None;
			_httpBinding.Security.Message.NegotiateServiceCredential = false;
			_httpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;

			return _httpBinding;
		}

		private static BasicHttpBinding GetDefaultBasicHttpBinding()
		{
			XmlDictionaryReaderQuotas _readerQuotas = GetDefaultReaderQuotas();

			BasicHttpBinding _httpBinding = new BasicHttpBinding(BasicHttpSecurityMode.None);
			_httpBinding.AllowCookies = false;
			_httpBinding.CloseTimeout = TimeSpan.FromSeconds(10);
			_httpBinding.OpenTimeout = TimeSpan.FromSeconds(10);
			_httpBinding.ReceiveTimeout = TimeSpan.FromSeconds(30);
			_httpBinding.SendTimeout = TimeSpan.FromMinutes(5);
			_httpBinding.UseDefaultWebProxy = true;
			_httpBinding.BypassProxyOnLocal = false;
			_httpBinding.HostNameComparisonMode = System.ServiceModel.HostNameComparisonMode.StrongWildcard;
			_httpBinding.MaxBufferPoolSize = 524288;
			_httpBinding.MaxBufferSize = 65536;
			_httpBinding.MaxReceivedMessageSize = 65536;
			_httpBinding.MessageEncoding = WSMessageEncoding.Text;
			_httpBinding.TextEncoding = System.Text.Encoding.UTF8;
			_httpBinding.TransferMode = TransferMode.StreamedRequest;
			_httpBinding.ReaderQuotas = _readerQuotas;

			return _httpBinding;
		}
		#endregion

		#region Service Client Handling
		/// <summary>
		/// Shuts down, then re-opens the client connection.
		/// </summary>
		private void Reconnect()
		{
			// Close off the old connection:
			this.CloseConnection();

			// Reopen the connection.
			_serviceClient = GetBinaryClientServiceClient();
		}

		/// <summary>
		/// Closes and releases the service client.
		/// </summary>
		private void CloseConnection()
		{
			if (_serviceClient == null)
			{
				IsConnected = false;
				return;
			}
			if (_serviceClient.State != CommunicationState.Opened)
			{
				_serviceClient.Abort();
				_serviceClient = null;
				IsConnected = false;
				return;
			}

			try
			{
				try
				{
					_serviceClient.Close();
				}

				// Catch all problems while closing - this isn't important anymore, since
				// the client is shutting down.
				catch { }
			}
			finally
			{
				// If the client failed to close, abort it if we can.
				if (_serviceClient.State != CommunicationState.Closing && _serviceClient.State != CommunicationState.Closed)
				{
					_serviceClient.Abort();
					Logger.Log("CServiceProxy - CloseConnection - Service client aborted.", ELogLevel.INFO);
				}

				_serviceClient = null;
				IsConnected = false;
			}
		}
		#endregion

		#region IShutdown
		/// <summary>
		/// Shuts down the network client on shutdown.
		/// </summary>
		public void Shutdown()
		{
			lock (_shutdownLock)
			{
				this.CloseConnection();
			}
		}
		#endregion

		#region Download URL
		/// <summary>
		/// The secure download URL for an Add On.
		/// </summary>
		public string GetSecureDownloadUrl(string baseUrl, int addOnId, string ipAddress, DateTime date)
		{
			string secureBaseUri = SecureDownload.GetDownloadLink(baseUrl, addOnId, date);

			secureBaseUri += "&p2=" + ThrottlingToken.GetHashCode(IsPremium ? 1 : 1, date);

			return secureBaseUri;
		}
		#endregion
	}
}
