/*
 * Contract for queuing trace records and pushing them to a server, either on a timer or on demand.
 */
namespace Synevan.Shared.Trace
{
    public interface ITraceUploader {
        void Flush();
        void Add(Record record);
        void Start(int interval = 0); 
    }
}
