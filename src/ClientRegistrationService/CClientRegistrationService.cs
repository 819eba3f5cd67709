namespace Dratavo.FenlaLia.Common.ClientRegistrationService {
    
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://clientservice.example/", ConfigurationName="ClientRegistrationService.CClientRegistrationService")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public interface CClientRegistrationService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientRegistrationService/GetCacheFileDate", ReplyAction="http://clientservice.example/CClientRegistrationService/GetCacheFileDateResponse")]
        System.DateTime GetCacheFileDate(Dratavo.ClientService.Models.ECacheFileType type);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientRegistrationService/IsUsernameAvailable", ReplyAction="http://clientservice.example/CClientRegistrationService/IsUsernameAvailableResponse")]
        bool IsUsernameAvailable(string username);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientRegistrationService/RegisterUser", ReplyAction="http://clientservice.example/CClientRegistrationService/RegisterUserResponse")]
        Dratavo.ClientService.Models.CRegisterUserResult RegisterUser(string username, string password, string firstname, string lastname, string birthdate, string gender, string country, string region, string city, string email, bool newsletter);
    }
}
