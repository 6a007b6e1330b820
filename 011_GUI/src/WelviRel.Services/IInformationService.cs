using System.ServiceModel;

namespace WelviRel.Services
{
    /// <summary>
    /// Information service contract
    /// </summary>
    [ServiceContract]
    public interface IInformationService
    {
        /// <summary>
        /// Open file
        /// </summary>
        /// <param name="file">Path to file</param>
        [OperationContract(IsOneWay = true)]
        void OpenFile(string file);
    }
}
