/*
 * Converts host time into song time by tracking an anchor pair: the host time and song time at the
 * last restart, pause or resume. Elapsed host time is added only while running. Judgment and
 * render times apply their own calibration offsets to that base. Every method that takes a host
 * time requires it to be finite and no earlier than any host time passed before.
 */
namespace Talmevio.Core;

/// <summary>Callers supply monotonic host time. Calibrations shift judgment and rendering independently.</summary>
public sealed class SongClock
{
    /// <summary>
    /// lastHost is the latest host time seen. Later calls may repeat it but not go below it.
    /// </summary>
    private double anchorHost, anchorSong, lastHost = double.NegativeInfinity;

    public SongClock(double hostTime, double audioCalibration = 0, double videoCalibration = 0)
    {
        if (!double.IsFinite(hostTime) || !double.IsFinite(audioCalibration) || !double.IsFinite(videoCalibration))
            throw new ArgumentException("Clock values must be finite.");
        anchorHost = hostTime;
        AudioCalibration = audioCalibration;
        VideoCalibration = videoCalibration;
    }

    public bool Paused { get; private set; }
    public double AudioCalibration { get; }
    public double VideoCalibration { get; }
    /// <summary>
    /// Reads also pass through CheckHost, so even a query raises the monotonic floor. Restart at
    /// host 10, then query at 12.5: the base time is 2.5.
    /// </summary>
    public double BaseTime(double hostTime) { CheckHost(hostTime); return anchorSong + (Paused ? 0 : hostTime - anchorHost); }
    /// <summary>
    /// With AudioCalibration 0.03, the base time 2.5 judges as 2.47.
    /// </summary>
    public double JudgmentTime(double hostTime) => BaseTime(hostTime) - AudioCalibration;
    public double RenderTime(double hostTime) => BaseTime(hostTime) + VideoCalibration;

    /// <summary>
    /// Pausing while already paused leaves the song time unchanged, because BaseTime then returns
    /// anchorSong.
    /// </summary>
    public void Pause(double hostTime) { anchorSong = BaseTime(hostTime); anchorHost = hostTime; Paused = true; }
    /// <summary>
    /// Re-anchoring on resume drops the paused host interval from song time.
    /// </summary>
    public void Resume(double hostTime) { CheckHost(hostTime); if (!Paused) return; anchorHost = hostTime; Paused = false; }
    public void Restart(double hostTime) { CheckHost(hostTime); anchorHost = hostTime; anchorSong = 0; Paused = false; }
    private void CheckHost(double time) { if (!double.IsFinite(time) || time < lastHost) throw new ArgumentException("Host clock must be monotonic."); lastHost = time; }
}
