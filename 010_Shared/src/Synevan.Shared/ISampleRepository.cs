/*
 * Exposes samples and welcome info both as awaitable tasks and as synchronous properties.
 */
using System.Threading.Tasks;
using Synevan.Shared.Controls;

namespace Synevan.Shared
{
    public interface ISampleRepository
    {
        Task<FileViewModel[]> AsyncSamples { get; }
        FileViewModel[] Samples { get; }
        Task<WelcomeInfo> AsyncInfo { get; }
        WelcomeInfo Info { get; }
    }
}
