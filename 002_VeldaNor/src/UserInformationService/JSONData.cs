/*
 * A data contract carrying one JSON string to the usage service.
 */
namespace VeldaNor.UserInformationService {
    using System.Runtime.Serialization;
    
    [DataContract]
    public class JSONData {
        
        [DataMember]
        public string json;
    }
}
