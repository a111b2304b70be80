/*
 * Enumerates the five outcomes that an attempt to push a frame can report.
 */
namespace Priretec.RD.App.Services;

public enum FramePushResult
{
    Accepted,
    Busy,
    Unavailable,
    TooLarge,
    Failed
}
