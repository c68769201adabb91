namespace ObreVia.Core.API.Utils.Totp;

/// <summary>
/// Allowed window around a reference timestamp, in number of frames.
/// </summary>
public class VerificationWindow
{
    /// <summary>
    /// Number of frames accepted before the reference frame. Zero means only the reference frame
    /// and any future frames are accepted.
    /// </summary>
    private readonly int previous;
    private readonly int future;

    public VerificationWindow(int previous = 0, int future = 0)
    {
        this.previous = previous;
        this.future = future;
    }

    /// <summary>
    /// RFC6238 allows for a network delay and consequently a small window of past and future can be verified.
    /// RFC specifies this as a SHOULD requirement. Ref: https://tools.ietf.org/html/rfc6238#section-5.2.
    /// </summary>
    public static readonly VerificationWindow RfcSpecifiedNetworkDelay = new (previous: 1, future: 1);

    /// <summary>
    /// Generates the list of valid candidates based on initial TOTP step.
    /// </summary>
    public IEnumerable<long> ValidationCandidates(long initialFrame)
    {
        // The reference frame is yielded first, then past frames from nearest to farthest, then
        // future frames.
        yield return initialFrame;

        for (var p = 1; p <= previous; ++p)
        {
            var timeStepMatched = initialFrame - p;
            // Frames never go below zero. With initialFrame 0 and previous 1, only 0 and the
            // future frames are yielded.
            if (timeStepMatched < 0)
            {
                break; // no steps before zero
            }

            yield return timeStepMatched;
        }

        // For frame 5 and a window of (1, 1), the sequence is 5, 4, 6.
        for (var f = 1; f <= future; ++f)
        {
            yield return initialFrame + f;
        }
    }
}
