using BroadcastBrowser.Core;
using BroadcastBrowser.Graphics;
using Zenvarex.Transport;
namespace BroadcastBrowser.App;
/// <summary>
/// Publishes picture and optional stereo audio as two tracks on one transport source sharing a
/// clock, so receivers can line up sound and picture.
/// </summary>
public sealed class ZenvarexOutput:IVideoOutput,IDisposable,IEmbeddedAudioOutput{
	public static readonly Guid VideoTrackId=Guid.Parse("aa1243fa-d606-4dca-a336-43352ce44ee5");
	public static readonly Guid AudioTrackId=Guid.Parse("e1b0c6f6-6fe4-444a-a54e-31ff2d7c4f31");
	Guid id;string name;public AudioRouteReader? AudioReader{get;set;}
	readonly Lock gate=new();CancellationTokenSource? cancellation;Thread? worker;TransportSource? publication;
	bool disposed;string? error;long frames,lateFrames;int connections,active;
	public ZenvarexOutput(Guid sourceId,string name){id=sourceId;this.name=name;}
	public int ActiveVideoSubscriptions=>Volatile.Read(in publication)?.VideoSubscriberCount??0;
	public OutputStatistics Statistics=>new(Interlocked.Read(ref frames),Interlocked.Read(ref lateFrames),0,Volatile.Read(ref error),Volatile.Read(ref active)==0?null:$"ZENVAREX Transport · {name} · {Volatile.Read(ref connections)} subscribers",AudioReader==null?"ZENVAREX Transport audio off":"ZENVAREX Transport · stereo 48 kHz");
	public void Start(OutputSettings settings,Func<VideoFrame> acquireFrame,Func<ScaleMode> scaleMode){
		ArgumentNullException.ThrowIfNull(acquireFrame);ArgumentNullException.ThrowIfNull(scaleMode);
		if(!NdiOutputProvider.Modes.Contains(settings.Mode)||settings.EffectiveKeying is not(KeyingMode.Off or KeyingMode.AlphaLuma))throw new ArgumentException("Unsupported ZENVAREX Transport output format/keying.");
		lock(gate){
			ObjectDisposedException.ThrowIf(disposed,this);if(worker!=null)throw new InvalidOperationException("ZENVAREX output is already started.");
			cancellation=new();Volatile.Write(ref error,null);Interlocked.Exchange(ref frames,0);Interlocked.Exchange(ref lateFrames,0);
			TaskCompletionSource ready=new(TaskCreationOptions.RunContinuationsAsynchronously);
			worker=new Thread(()=>Run(settings,acquireFrame,scaleMode,ready)){IsBackground=true,Name="ZENVAREX Transport video output"};
			// Start blocks until the worker has published its source or failed; on failure the
			// worker is joined and the state reset so Start can be called again.
			try{worker.Start();ready.Task.GetAwaiter().GetResult();}catch{cancellation.Cancel();worker.Join();worker=null;cancellation.Dispose();cancellation=null;throw;}
		}
	}

	void Run(OutputSettings settings,Func<VideoFrame> acquireFrame,Func<ScaleMode> scaleMode,TaskCompletionSource ready){
		AudioRouteReader? audio=AudioReader;Thread? audioWorker=null;long audioPosition=0;
		try{
			Guid clockId=Guid.NewGuid(),clockEpoch=Guid.NewGuid();
			BroadcastBrowser.Core.AlphaMode alpha=settings.EffectiveKeying==KeyingMode.AlphaLuma?BroadcastBrowser.Core.AlphaMode.Opaque:settings.Alpha;
			Zenvarex.Transport.AlphaMode zenvarexAlpha=alpha switch{BroadcastBrowser.Core.AlphaMode.Straight=>Zenvarex.Transport.AlphaMode.Straight,BroadcastBrowser.Core.AlphaMode.Premultiplied=>Zenvarex.Transport.AlphaMode.Premultiplied,_=>Zenvarex.Transport.AlphaMode.Opaque};
			var tracks=new List<TrackDescriptor>{new(){TrackId=VideoTrackId,Kind=TrackKind.Video,Name="Picture",ClockId=clockId,ClockEpoch=clockEpoch,Video=VideoFormat.Bgra(settings.Mode.Width,settings.Mode.Height,(int)settings.Mode.TimeScale,(int)settings.Mode.FrameDuration)with{Primaries="rec709",Transfer="srgb",Alpha=zenvarexAlpha}}};
			if(audio!=null)tracks.Add(new(){TrackId=AudioTrackId,Kind=TrackKind.Audio,Name="Audio",ClockId=clockId,ClockEpoch=clockEpoch,Audio=new AudioFormat()});
			TransportSource source=new(id,name,"zenvarex.broadcast-browser","Broadcast Browser",tracks);
			Volatile.Write(ref publication,source);
			try{
				using var cache=Resampling.CreateCache(settings,settings.Mode.Width,settings.Mode.Height,settings.Mode.Width*4,alpha);
				long began=TransportClock.Timestamp;Volatile.Write(ref active,1);
				// Audio runs in 480-sample blocks, 10 ms at 48 kHz, each stamped from its sample
				// position; falling more than a fifth of a second behind stops the whole output.
				if(audio!=null){audioWorker=new(()=>{float[] block=new float[960];try{while(!cancellation!.IsCancellationRequested){long p=Interlocked.Read(ref audioPosition);long at=began+(long)Math.Round(p*(double)TransportClock.Frequency/48000d);if(!WaitUntil(at))break;audio.Read(block);source.PublishAudio(AudioTrackId,block,at);audio.CommitAudio(p,0,480);audio.ReportPlayback(p);Interlocked.Add(ref audioPosition,480);if(TransportClock.Timestamp-at>TransportClock.Frequency/5)throw new IOException("ZENVAREX Transport audio worker fell behind. Stop and restart the output.");}}catch(Exception ex){Volatile.Write(ref error,ex.Message);cancellation.Cancel();}}){IsBackground=true,Name="ZENVAREX Transport audio output"};audioWorker.Start();}
				// Ready is signalled only after the source, scaler cache and audio worker exist,
				// so Start returns with the output running.
				ready.TrySetResult();long frame=0;long duration=(long)Math.Round(TransportClock.Frequency/settings.Mode.FramesPerSecond);
				while(!cancellation!.IsCancellationRequested){
					// Timestamps are computed from the frame count rather than accumulated, so
					// rounding never drifts; at 50 fps frame 3 lands 60 ms after the start.
					long timestamp=began+(long)Math.Round(frame*TransportClock.Frequency/settings.Mode.FramesPerSecond);
					if(!WaitUntil(timestamp))break;
					Exception? publisherFault=source.BackgroundError;if(publisherFault!=null)throw new IOException("ZENVAREX Transport publisher failed.",publisherFault);
					using VideoFrame logicalFrame=audio?.AcquireFrameAtOutputSample(Math.Max(0,Interlocked.Read(ref audioPosition)-480))??acquireFrame();byte[] pixels=cache.Prepare(logicalFrame,scaleMode());
					source.PublishVideo(VideoTrackId,pixels.AsSpan(0,checked(settings.Mode.Width*settings.Mode.Height*4)),timestamp,duration);Interlocked.Increment(ref frames);Volatile.Write(ref connections,source.SubscriberCount);frame++;
					// When the loop overruns, skipped frames are counted as late and the frame
					// counter jumps ahead instead of trying to catch up.
					long current=(long)Math.Floor((TransportClock.Timestamp-began)/(double)TransportClock.Frequency*settings.Mode.FramesPerSecond);if(current>frame){Interlocked.Add(ref lateFrames,current-frame);frame=current;}
				}
			}finally{cancellation.Cancel();audioWorker?.Join();try{source.DisposeAsync().AsTask().GetAwaiter().GetResult();}finally{Volatile.Write(ref publication,null);}}
		}catch(Exception ex){Volatile.Write(ref error,ex.Message);ready.TrySetException(ex);}finally{Volatile.Write(ref active,0);audio?.Dispose();}
	}

	/// <summary>
	/// Returns false only when cancelled; a deadline already passed returns true at once.
	/// </summary>
	bool WaitUntil(long timestamp){long wait=timestamp-TransportClock.Timestamp;if(cancellation!.IsCancellationRequested)return false;return wait<=0||!cancellation.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(wait/(double)TransportClock.Frequency));}
	/// <summary>
	/// Joining the worker under the lock makes Stop wait until the source is disposed and the audio
	/// reader released.
	/// </summary>
	public void Stop(){lock(gate){cancellation?.Cancel();worker?.Join();worker=null;cancellation?.Dispose();cancellation=null;}}
	public void Dispose(){lock(gate){Stop();disposed=true;}}
}
