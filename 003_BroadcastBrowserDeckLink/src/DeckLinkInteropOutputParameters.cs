/*
 * Wraps DeckLink output and video-buffer interop calls that take ref parameters as extension
 * methods with out parameters, so callers can use out-variable syntax. Each wrapper sets its out
 * values to default first, because C# requires a ref argument to be definitely assigned, then
 * forwards every argument unchanged to the interface method of the same name. Passing out
 * arguments makes the ref-based instance methods inapplicable, so the compiler picks these
 * extensions. No wrapper inspects or transforms a result.
 */
using DeckLinkAPI;

namespace BroadcastBrowser.DeckLink;

internal static class DeckLinkInteropOutputParameters
{
	public static void DoesSupportVideoMode(this IDeckLinkOutput_v15_3_1 target,
		_BMDVideoConnection connection,
		_BMDDisplayMode requestedMode,
		_BMDPixelFormat requestedPixelFormat,
		_BMDVideoOutputConversionMode conversionMode,
		_BMDSupportedVideoModeFlags flags,
		out _BMDDisplayMode actualMode,
		out int supported)
	{
		// Both outputs start at default, so any value the interface leaves unwritten reaches the
		// caller as zero.
		actualMode = default;
		supported = default;
		target.DoesSupportVideoMode(connection,
			requestedMode,
			requestedPixelFormat,
			conversionMode,
			flags,
			ref actualMode,
			ref supported);
	}

	public static void GetDisplayMode(this IDeckLinkOutput_v15_3_1 target,
		_BMDDisplayMode displayMode,
		out IDeckLinkDisplayMode? resultDisplayMode)
	{
		// If the interface assigns no mode object, the out value stays null, which the nullable
		// type allows.
		resultDisplayMode = default;
		target.GetDisplayMode(displayMode, ref resultDisplayMode);
	}

	public static void GetDisplayModeIterator(this IDeckLinkOutput_v15_3_1 target,
		out IDeckLinkDisplayModeIterator? iterator)
	{
		iterator = default;
		target.GetDisplayModeIterator(ref iterator);
	}

	public static void CreateVideoFrame(this IDeckLinkOutput_v15_3_1 target,
		int width,
		int height,
		int rowBytes,
		_BMDPixelFormat pixelFormat,
		_BMDFrameFlags flags,
		out IDeckLinkMutableVideoFrame? outFrame)
	{
		outFrame = default;
		target.CreateVideoFrame(width, height, rowBytes, pixelFormat, flags, ref outFrame);
	}

	public static void RowBytesForPixelFormat(this IDeckLinkOutput_v15_3_1 target,
		_BMDPixelFormat pixelFormat,
		int width,
		out int rowBytes)
	{
		rowBytes = default;
		target.RowBytesForPixelFormat(pixelFormat, width, ref rowBytes);
	}

	public static void GetScheduledStreamTime(this IDeckLinkOutput_v15_3_1 target,
		long desiredTimeScale,
		out long streamTime,
		out double playbackSpeed)
	{
		streamTime = default;
		playbackSpeed = default;
		target.GetScheduledStreamTime(desiredTimeScale, ref streamTime, ref playbackSpeed);
	}

	public static void GetBufferedAudioSampleFrameCount(this IDeckLinkOutput_v15_3_1 target,
		out uint bufferedSampleFrameCount)
	{
		bufferedSampleFrameCount = default;
		target.GetBufferedAudioSampleFrameCount(ref bufferedSampleFrameCount);
	}

	/// <summary>
	/// The wrapper neither pins nor copies the memory at buffer; it forwards the address as given.
	/// </summary>
	public static void ScheduleAudioSamples(this IDeckLinkOutput_v15_3_1 target,
		nint buffer,
		uint sampleFrameCount,
		long streamTime,
		long timeScale,
		out uint sampleFramesWritten)
	{
		sampleFramesWritten = default;
		target.ScheduleAudioSamples(buffer,
			sampleFrameCount,
			streamTime,
			timeScale,
			ref sampleFramesWritten);
	}
	/// <summary>
	/// The out parameter sits between two inputs, matching the interface's argument order, so
	/// timeScale is passed last.
	/// </summary>
	public static void StopScheduledPlayback(this IDeckLinkOutput_v15_3_1 target,
		long stopPlaybackAtTime,
		out long actualStopTime,
		long timeScale)
	{
		actualStopTime = default;
		target.StopScheduledPlayback(stopPlaybackAtTime, ref actualStopTime, timeScale);
	}

	/// <summary>
	/// Only the address is read into buffer; the bytes it points to are not touched here.
	/// </summary>
	public static void GetBytes(this IDeckLinkVideoBuffer_v15_3_1 target,
		out nint buffer)
	{
		buffer = default;
		target.GetBytes(ref buffer);
	}

}
