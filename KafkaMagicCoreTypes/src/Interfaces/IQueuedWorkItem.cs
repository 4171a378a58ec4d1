/*
 * Declares background work with an id, status and error text, run under an application-stopping
 * token and cancelled by matching work id.
 */
using KafkaMagic.Core.Types.Query;
using System.Threading;
using System.Threading.Tasks;

namespace KafkaMagic.Core.Types.Interfaces;

public interface IQueuedWorkItem
{
    public string WorkId { get; set; }
    public OperationStatus Status { get; set; }
    public string? Exception { get; set; }

    public Task RunWorkAsync(CancellationToken appStoppingToken);
    public bool CancelWork(string workId);
}
