/*
 * Two transport batch modes, with their numeric values fixed explicitly.
 */
namespace TIBCO.Rendezvous
{
    public enum TransportBatchMode
    {
        DefaultBatch = 0,
        TimerBatch = 1
    }
}
