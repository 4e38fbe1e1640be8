namespace VeldaNor.UserInformationService {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="UserInformationService.Iusageservice")]
    public interface Iusageservice {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Iusageservice/saveAppUserInfo", ReplyAction="http://tempuri.org/Iusageservice/saveAppUserInfoResponse")]
        string saveAppUserInfo(JSONData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Iusageservice/saveAppUserInfo", ReplyAction="http://tempuri.org/Iusageservice/saveAppUserInfoResponse")]
        System.Threading.Tasks.Task<string> saveAppUserInfoAsync(JSONData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Iusageservice/saveUsageInfo", ReplyAction="http://tempuri.org/Iusageservice/saveUsageInfoResponse")]
        string saveUsageInfo(JSONData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Iusageservice/saveUsageInfo", ReplyAction="http://tempuri.org/Iusageservice/saveUsageInfoResponse")]
        System.Threading.Tasks.Task<string> saveUsageInfoAsync(JSONData data);
    }
}
