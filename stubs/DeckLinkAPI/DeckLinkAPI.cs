// Stand-in for the Blackmagic DeckLink driver's COM interop (DeckLinkAPI), which is not served
// here: only the interfaces, enums and classes that BroadcastBrowser.DeckLink calls, with the
// ref/out shapes it passes. The iterator finds no device and the conversion leaves frames as they
// are; nothing here talks to hardware.
namespace DeckLinkAPI;

/// <summary>
/// Empty here, whereas the driver's enum lists every display mode. Modes in this stub therefore
/// exist only as values the output interface hands back.
/// </summary>
public enum _BMDDisplayMode : uint { }
public enum _BMDFieldDominance { bmdProgressiveFrame }
/// <summary>
/// These values are plain ordinals, whereas the driver's pixel formats are four-character codes, so
/// casting them to numbers gives different results than with the real interop.
/// </summary>
public enum _BMDPixelFormat { bmdFormat8BitYUV, bmdFormat8BitBGRA }
[Flags] public enum _BMDFrameFlags { }
[Flags] public enum _BMDBufferAccessFlags { bmdBufferAccessRead = 1, bmdBufferAccessWrite = 2 }
[Flags] public enum _BMDSupportedVideoModeFlags { bmdSupportedVideoModeKeying = 1 }
[Flags] public enum _BMDVideoOutputFlags { bmdVideoOutputFlagDefault = 0 }
public enum _BMDVideoConnection { bmdVideoConnectionUnspecified }
public enum _BMDVideoOutputConversionMode { bmdNoVideoOutputConversion }
public enum _BMDAudioSampleRate { bmdAudioSampleRate48kHz = 48000 }
public enum _BMDAudioSampleType { bmdAudioSampleType16bitInteger = 16 }
public enum _BMDAudioOutputStreamType { bmdAudioOutputStreamTimestamped }
public enum _BMDOutputFrameCompletionResult
{
    bmdOutputFrameCompleted, bmdOutputFrameDisplayedLate, bmdOutputFrameDropped, bmdOutputFrameFlushed
}
public enum _BMDDeckLinkAttributeID
{
    BMDDeckLinkSupportsInternalKeying, BMDDeckLinkSupportsExternalKeying, BMDDeckLinkPersistentID,
    BMDDeckLinkSubDeviceIndex, BMDDeckLinkVideoIOSupport
}
public enum _BMDDeckLinkStatusID
{
    bmdDeckLinkStatusDetectedVideoInputMode, bmdDeckLinkStatusVideoInputSignalLocked, bmdDeckLinkStatusBusy
}

public interface IDeckLink
{
    void GetDisplayName(out string displayName);
}

public interface IDeckLinkIterator
{
    void Next(out IDeckLink deckLinkInstance);
}

public interface IDeckLinkProfileAttributes_v15_3_1
{
    void GetFlag(_BMDDeckLinkAttributeID cfgID, out int value);
    void GetInt(_BMDDeckLinkAttributeID cfgID, out long value);
}

public interface IDeckLinkStatus_v15_3_1
{
    void GetFlag(_BMDDeckLinkStatusID statusID, out int value);
    void GetInt(_BMDDeckLinkStatusID statusID, out long value);
}

public interface IDeckLinkDisplayModeIterator
{
    void Next(out IDeckLinkDisplayMode? deckLinkDisplayMode);
}

public interface IDeckLinkDisplayMode
{
    void GetName(out string name);
    _BMDDisplayMode GetDisplayMode();
    int GetWidth();
    int GetHeight();
    void GetFrameRate(out long frameDuration, out long timeScale);
    _BMDFieldDominance GetFieldDominance();
}

public interface IDeckLinkVideoFrame { }

public interface IDeckLinkMutableVideoFrame : IDeckLinkVideoFrame { }

public interface IDeckLinkVideoBuffer_v15_3_1
{
    void GetBytes(ref nint buffer);
    void StartAccess(_BMDBufferAccessFlags flags);
    void EndAccess(_BMDBufferAccessFlags flags);
}

public interface IDeckLinkVideoConversion_v15_3_1
{
    void ConvertFrame(IDeckLinkVideoFrame srcFrame, IDeckLinkVideoFrame dstFrame);
}

public interface IDeckLinkKeyer
{
    void Enable(int isExternal);
    void SetLevel(byte level);
    void Disable();
}

public interface IDeckLinkVideoOutputCallback
{
    void ScheduledFrameCompleted(IDeckLinkVideoFrame completedFrame, _BMDOutputFrameCompletionResult result);
    void ScheduledPlaybackHasStopped();
}

public interface IDeckLinkAudioOutputCallback
{
    void RenderAudioSamples(int preroll);
}

public interface IDeckLinkOutput_v15_3_1
{
    void DoesSupportVideoMode(_BMDVideoConnection connection, _BMDDisplayMode requestedMode,
        _BMDPixelFormat requestedPixelFormat, _BMDVideoOutputConversionMode conversionMode,
        _BMDSupportedVideoModeFlags flags, ref _BMDDisplayMode actualMode, ref int supported);
    void GetDisplayMode(_BMDDisplayMode displayMode, ref IDeckLinkDisplayMode? resultDisplayMode);
    void GetDisplayModeIterator(ref IDeckLinkDisplayModeIterator? iterator);
    void EnableVideoOutput(_BMDDisplayMode displayMode, _BMDVideoOutputFlags flags);
    void DisableVideoOutput();
    void CreateVideoFrame(int width, int height, int rowBytes, _BMDPixelFormat pixelFormat,
        _BMDFrameFlags flags, ref IDeckLinkMutableVideoFrame? outFrame);
    void RowBytesForPixelFormat(_BMDPixelFormat pixelFormat, int width, ref int rowBytes);
    void ScheduleVideoFrame(IDeckLinkVideoFrame theFrame, long displayTime, long displayDuration, long timeScale);
    void SetScheduledFrameCompletionCallback(IDeckLinkVideoOutputCallback? theCallback);
    void EnableAudioOutput(_BMDAudioSampleRate sampleRate, _BMDAudioSampleType sampleType,
        uint channelCount, _BMDAudioOutputStreamType streamType);
    void DisableAudioOutput();
    void ScheduleAudioSamples(nint buffer, uint sampleFrameCount, long streamTime, long timeScale,
        ref uint sampleFramesWritten);
    void BeginAudioPreroll();
    void EndAudioPreroll();
    void GetBufferedAudioSampleFrameCount(ref uint bufferedSampleFrameCount);
    void FlushBufferedAudioSamples();
    void SetAudioCallback(IDeckLinkAudioOutputCallback? theCallback);
    void StartScheduledPlayback(long playbackStartTime, long timeScale, double playbackSpeed);
    void StopScheduledPlayback(long stopPlaybackAtTime, ref long actualStopTime, long timeScale);
    void GetScheduledStreamTime(long desiredTimeScale, ref long streamTime, ref double playbackSpeed);
}

/// <summary>The driver's device iterator; without a driver there is no device, so Next ends at once.</summary>
public class CDeckLinkIteratorClass : IDeckLinkIterator
{
    /// <summary>
    /// Sets null on the first call, so enumeration ends with no device. With the real interop,
    /// creating this class fails when no driver is installed. Otherwise Next yields each installed
    /// device before null.
    /// </summary>
    public void Next(out IDeckLink deckLinkInstance) => deckLinkInstance = null!;
}

/// <summary>The driver's frame converter; the stand-in leaves the destination frame unchanged.</summary>
public class CDeckLinkVideoConversion_v15_3_1Class : IDeckLinkVideoConversion_v15_3_1
{
    public void ConvertFrame(IDeckLinkVideoFrame srcFrame, IDeckLinkVideoFrame dstFrame) { }
}
