/*
 * WCF contract with one one-way operation, so a sender passes arguments without waiting for a
 * reply.
 */
using System.ServiceModel;

namespace Synevan.Shared
{
    [ServiceContract]
    interface IOneInstanceService
    {
      [OperationContract(IsOneWay=true)]
      void Send(string[] args);
    }
}
