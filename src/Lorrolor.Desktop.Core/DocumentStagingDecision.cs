/*
 * Lists the three outcomes of a document staging decision.
 */
namespace Lorrolor.Desktop.Core;
public enum DocumentStagingDecision
{
    PassThrough,
    PreserveOnly,
    Stage
}
