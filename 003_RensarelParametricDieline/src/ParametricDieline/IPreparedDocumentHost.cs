using System.Threading;

namespace ParametricDieline
{
    /// <summary>
    /// The split generation ModuleSession drives: Authorize before the call and EndAuthorization
    /// after it; for the methods CanPrepare accepts, Capture on the UI thread, Compute on the pipe
    /// thread, BeginCommit, Commit on the UI thread, and Complete with the outcome. The state
    /// returned by Capture is handed back to every later step.
    /// </summary>
    public interface IPreparedDocumentHost
    {
        bool CanPrepare(string method);
        void Authorize(string method);
        void EndAuthorization();
        object Capture(string method, object[] args);
        object Compute(object state, CancellationToken cancellation);
        void BeginCommit(object state, object computation);
        object Commit(object state, object computation);
        void Complete(object state, object computation, bool succeeded, string errorCode);
        void RetryAcknowledgements(CancellationToken cancellation);
    }
}

// Named by CorelHost.TemplateLibrary.cs; nothing is declared in it.
namespace ParametricDieline.Core { }
