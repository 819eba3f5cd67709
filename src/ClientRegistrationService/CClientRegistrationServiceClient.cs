namespace Dratavo.FenlaLia.Common.ClientRegistrationService {
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public class CClientRegistrationServiceClient : System.ServiceModel.ClientBase<Dratavo.FenlaLia.Common.ClientRegistrationService.CClientRegistrationService>, Dratavo.FenlaLia.Common.ClientRegistrationService.CClientRegistrationService {
        
        public CClientRegistrationServiceClient() {
        }
        
        public CClientRegistrationServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public CClientRegistrationServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public CClientRegistrationServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public CClientRegistrationServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public System.DateTime GetCacheFileDate(Dratavo.ClientService.Models.ECacheFileType type) {
            return base.Channel.GetCacheFileDate(type);
        }
        
        public bool IsUsernameAvailable(string username) {
            return base.Channel.IsUsernameAvailable(username);
        }
        
        public Dratavo.ClientService.Models.CRegisterUserResult RegisterUser(string username, string password, string firstname, string lastname, string birthdate, string gender, string country, string region, string city, string email, bool newsletter) {
            return base.Channel.RegisterUser(username, password, firstname, lastname, birthdate, gender, country, region, city, email, newsletter);
        }
    }
}
