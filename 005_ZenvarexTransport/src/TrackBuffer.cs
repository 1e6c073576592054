/*
 * Passes one media track from a writer to readers through a named memory mapping holding a header
 * and a ring of fixed-size slots, with one named mutex per slot and a named event signalled after
 * each write. Create builds the writer and names its objects. A reader built by Open from those
 * TrackResources checks them and the header, then Read collects slots newer than its cursor. The
 * gate lock serializes Write, Read and Dispose within one instance.
 */
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
namespace Zenvarex.Transport;

internal sealed record TrackResources(Guid GenerationId,TrackDescriptor Descriptor,string MappingName,long MappingBytes,string[] MutexNames,string EventName);

internal sealed class TrackBuffer:IDisposable
{
    /// <summary>
    /// The header takes 256 bytes before slot 0; in each slot, packet fields sit before byte 128
    /// and the payload follows.
    /// </summary>
    private const uint HeaderBytes=256;private const int PayloadOffset=128;private const int VideoSlots=3;private const int AudioSlots=64;
    /// <summary>
    /// Writing is stored before any field changes and Ready only after the payload copy; Read
    /// accepts only Ready slots.
    /// </summary>
    private enum SlotState:uint{Empty,Writing,Ready}
    internal TrackResources Resources{get;}
    private readonly MemoryMappedFile mapping;private readonly MemoryMappedViewAccessor view;
    private readonly Mutex[] mutexes;private readonly EventWaitHandle available;private readonly long slotBytes;
    /// <summary>
    /// Writer-side record of the last sequence put in each slot, used to choose the oldest slot to
    /// overwrite.
    /// </summary>
    private readonly bool writer;private readonly object gate=new();private readonly ulong[] slotSequences;
    internal WaitHandle Available=>available;
    /// <summary>
    /// Reader state: cursor is the last sequence delivered, nextSample where the next audio packet
    /// should start.
    /// </summary>
    private bool disposed;private ulong cursor;private ulong nextSample;private bool haveSample;
    /// <summary>
    /// A video track with 1000 payload bytes takes 256 + 3 × 1152 = 3712 bytes.
    /// </summary>
    internal static long SizeOf(TrackDescriptor descriptor)=>checked(HeaderBytes+SlotSize(descriptor)*SlotCount(descriptor));
    private static int SlotCount(TrackDescriptor descriptor)=>descriptor.Kind==TrackKind.Video?VideoSlots:AudioSlots;
    /// <summary>
    /// Rounds fields plus payload up to a multiple of 64: 128 + 1000 = 1128 becomes 1152.
    /// </summary>
    private static long SlotSize(TrackDescriptor descriptor)=>checked(PayloadOffset+descriptor.PayloadBytes+63)&~63L;
    internal static TrackBuffer Create(Guid instance,Guid subscription,TrackDescriptor descriptor)
    {
        var generation=Guid.NewGuid();
        // A fresh generation GUID in every name keeps a new buffer's objects apart from earlier
        // ones for the same instance, subscription and track.
        var name=$"{WindowsObjects.Prefix}.{instance:N}.{subscription:N}.{descriptor.TrackId:N}.{generation:N}";
        var resources=new TrackResources(generation,descriptor.Snapshot(),name+".Mapping",SizeOf(descriptor),Enumerable.Range(0,SlotCount(descriptor)).Select(i=>name+".Slot"+i).ToArray(),name+".Available");
        return new TrackBuffer(resources,true);
    }
    internal static TrackBuffer Open(TrackResources resources,long maximumBytes)
    {
        resources.Descriptor.Validate();
        // Rejects an empty generation, a size that differs from the descriptor or exceeds the
        // caller's limit, a mutex count unequal to the slot count, and names without the transport
        // prefix.
        if(resources.GenerationId==Guid.Empty||resources.MappingBytes!=SizeOf(resources.Descriptor)||resources.MappingBytes>maximumBytes||
            resources.MutexNames==null||resources.MutexNames.Length!=SlotCount(resources.Descriptor)||!ValidName(resources.MappingName)||
            !ValidName(resources.EventName)||resources.MutexNames.Any(name=>!ValidName(name)))
            throw new TransportException("malformedRequest","Invalid shared-memory resources.");
        return new TrackBuffer(resources,false);
    }
    private static bool ValidName(string name)=>name!=null&&name.Length<512&&name.StartsWith(WindowsObjects.Prefix+".",StringComparison.Ordinal);
    private TrackBuffer(TrackResources resources,bool writer)
    {
        Resources=resources;this.writer=writer;slotBytes=SlotSize(resources.Descriptor);
        mutexes=new Mutex[resources.MutexNames.Length];slotSequences=new ulong[mutexes.Length];
        try
        {
            mapping=writer?WindowsObjects.Mapping(resources.MappingName,resources.MappingBytes,true):
                WindowsObjects.OpenMapping(resources.MappingName);
            view=mapping.CreateViewAccessor(0,resources.MappingBytes);
            for(int i=0;i<mutexes.Length;i++)
                mutexes[i]=writer?WindowsObjects.Mutex(resources.MutexNames[i],out _):WindowsObjects.OpenMutex(resources.MutexNames[i]);
            available=writer?WindowsObjects.Event(resources.EventName):WindowsObjects.OpenEvent(resources.EventName);
            if(writer)WriteHeader();else {ValidateHeader();InitializeCursor();}
        }catch{Dispose();throw;}
    }
    private void WriteHeader()
    {
        var d=Resources.Descriptor;
        // Layout: an 8-byte kind tag, then fixed values, sizes, slot count and clock frequency up
        // to byte 47, the generation GUID at 48, and media fields from 64.
        view.WriteArray(0,Encoding.ASCII.GetBytes(d.Kind==TrackKind.Video?"DJPTVID1":"DJPTAUD1"),0,8);
        view.Write(8,1);view.Write(12,0);view.Write(16,HeaderBytes);view.Write(20,(uint)mutexes.Length);view.Write(24,slotBytes);
        view.Write(32,d.PayloadBytes);view.Write(40,TransportClock.Frequency);view.WriteArray(48,Resources.GenerationId.ToByteArray(true),0,16);
        if(d.Kind==TrackKind.Video){view.Write(64,d.Video!.PixelFormat);view.Write(68,d.Video.Width);view.Write(72,d.Video.Height);view.Write(76,1u);view.Write(80,(long)d.Video.Stride);}
        else {view.Write(64,d.Audio!.SampleFormat);view.Write(68,d.Audio.SampleRate);view.Write(72,d.Audio.Channels);view.Write(76,d.Audio.ChannelMask);view.Write(80,d.Audio.MaxFramesPerPacket);}
    }
    private void ValidateHeader()
    {
        var d=Resources.Descriptor;var magic=new byte[8];var gen=new byte[16];
        view.ReadArray(0,magic,0,8);view.ReadArray(48,gen,0,16);
        // The reader compares each header field with its own descriptor and generation, refusing a
        // mapping of another generation, clock frequency or slot layout.
        if(Encoding.ASCII.GetString(magic)!=(d.Kind==TrackKind.Video?"DJPTVID1":"DJPTAUD1")||view.ReadUInt32(8)!=1||view.ReadUInt32(12)!=0||
            view.ReadUInt32(16)!=HeaderBytes||view.ReadUInt32(20)!=mutexes.Length||view.ReadInt64(24)!=slotBytes||view.ReadInt64(32)!=d.PayloadBytes||
            view.ReadInt64(40)!=TransportClock.Frequency||new Guid(gen,true)!=Resources.GenerationId)
            throw new TransportException("malformedRequest","Mapping header does not match descriptor.");
        var media=d.Kind==TrackKind.Video
            ?(view.ReadUInt32(64)==d.Video!.PixelFormat&&view.ReadInt32(68)==d.Video.Width&&view.ReadInt32(72)==d.Video.Height&&
                view.ReadUInt32(76)==1&&view.ReadInt64(80)==d.Video.Stride)
            :(view.ReadUInt32(64)==1&&view.ReadInt32(68)==d.Audio!.SampleRate&&view.ReadInt32(72)==d.Audio.Channels&&
                view.ReadUInt32(76)==d.Audio.ChannelMask&&view.ReadInt32(80)==d.Audio.MaxFramesPerPacket);
        if(!media)throw new TransportException("malformedRequest","Mapping media layout does not match descriptor.");
    }
    private void InitializeCursor()
    {
        if(Resources.Descriptor.Kind!=TrackKind.Audio)return;
        // Audio starts just behind the newest ready packet: slots holding 5, 6 and 7 give cursor
        // 6, so the first Read returns only 7.
        var max=Scan().Select(pair=>pair.Sequence).DefaultIfEmpty(0UL).Max();
        cursor=max==0?0:max-1;
    }
    internal unsafe bool Write(ReadOnlySpan<byte> payload,ulong sequence,long timestamp,long duration,bool discontinuity,ulong sampleIndex=0,int frameCount=0)
    {
        lock(gate)
        {
        if(disposed||!writer)return false;
        ulong attempted=0;
        for(int attempt=0;attempt<mutexes.Length;attempt++)
        {
            int candidate=-1;
            // Chooses the untried slot with the lowest recorded sequence; the attempted bitmask
            // has one bit per slot, and 64 audio slots fill it exactly.
            for(int i=0;i<mutexes.Length;i++)if((attempted&(1UL<<i))==0&&(candidate<0||slotSequences[i]<slotSequences[candidate]))candidate=i;
            attempted|=1UL<<candidate;bool abandoned;
            // A slot whose mutex Enter does not obtain is skipped, and the next oldest is tried.
            if(!WindowsObjects.Enter(mutexes[candidate],0,out abandoned))continue;
            try
            {
                long off=HeaderBytes+candidate*slotBytes;view.Write(off,(uint)SlotState.Writing);
                // Fields: flags at +4 (bit 0 is a discontinuity), sequence +8, timestamp +16,
                // duration +24, length +32, first sample +40, frame count +48.
                view.Write(off+4,discontinuity?1u:0u);view.Write(off+8,sequence);view.Write(off+16,timestamp);view.Write(off+24,duration);
                view.Write(off+32,(long)payload.Length);view.Write(off+40,sampleIndex);view.Write(off+48,frameCount);
                byte* pointer=null;view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
                try{var destination=new Span<byte>(pointer+view.PointerOffset+off+PayloadOffset,checked((int)Resources.Descriptor.PayloadBytes));
                    // The rest of the slot is zeroed so no tail of an earlier, longer packet
                    // remains.
                    payload.CopyTo(destination);destination[payload.Length..].Clear();}
                finally{view.SafeMemoryMappedViewHandle.ReleasePointer();}
                view.Write(off,(uint)SlotState.Ready);
                slotSequences[candidate]=sequence;
            }finally{mutexes[candidate].ReleaseMutex();}
            // Signalled after the mutex is released, so a woken reader can enter the slot.
            available.Set();return true;
        }
        return false;
        }
    }
    /// <summary>
    /// Briefly locks each slot and lists the Ready ones with a nonzero sequence; busy slots are
    /// left out, and sequence 0 counts as no packet.
    /// </summary>
    private List<(int Slot,ulong Sequence)>Scan()
    {
        var ready=new List<(int,ulong)>();
        for(int slot=0;slot<mutexes.Length;slot++)
        {
            bool abandoned;
            if(!WindowsObjects.Enter(mutexes[slot],0,out abandoned))continue;
            try
            {
                long off=HeaderBytes+slot*slotBytes;
                // When Enter reports the mutex abandoned, the slot may be half written, so it is
                // marked Empty and skipped.
                if(abandoned){view.Write(off,(uint)SlotState.Empty);continue;}
                if(view.ReadUInt32(off)==(uint)SlotState.Ready&&view.ReadUInt64(off+8)!=0)
                    ready.Add((slot,view.ReadUInt64(off+8)));
            }finally{mutexes[slot].ReleaseMutex();}
        }
        return ready;
    }
    internal unsafe IReadOnlyList<ReceivedPacket>Read()
    {
        lock(gate)
        {
        if(disposed||writer)return Array.Empty<ReceivedPacket>();
        var video=Resources.Descriptor.Kind==TrackKind.Video;
        // Only slots newer than the cursor, oldest first; video keeps just the newest, so a slow
        // reader skips frames.
        IEnumerable<(int Slot,ulong Sequence)> selected=Scan().Where(pair=>pair.Sequence>cursor).OrderBy(pair=>pair.Sequence);
        if(video)selected=selected.TakeLast(1);
        var result=new List<ReceivedPacket>();
        foreach(var (slot,sequence) in selected)
        {
            bool abandoned;
            if(!WindowsObjects.Enter(mutexes[slot],0,out abandoned))continue;
            try
            {
                    long off=HeaderBytes+slot*slotBytes;
                    if(abandoned){view.Write(off,(uint)SlotState.Empty);continue;}
                    var seq=view.ReadUInt64(off+8);
                    // Checked again under the mutex, because the writer may have reused the slot
                    // between Scan and this lock.
                    if(view.ReadUInt32(off)!=(uint)SlotState.Ready||seq!=sequence||seq<=cursor)continue;
                    var length=view.ReadInt64(off+32);
                    var timestamp=view.ReadInt64(off+16);
                    var duration=view.ReadInt64(off+24);
                    var first=view.ReadUInt64(off+40);
                    var frameCount=view.ReadInt32(off+48);
                    var flags=view.ReadUInt32(off+4);
                    // Video needs a full payload and no audio fields. Audio needs 1 to
                    // MaxFramesPerPacket frames, frames × channels × 4 bytes, a first sample that
                    // cannot overflow, and a matching duration: for example, 480 frames at 48000
                    // Hz must last one hundredth of the clock frequency.
                    if(length<=0||length>Resources.Descriptor.PayloadBytes||timestamp<0||duration<0||(flags&~1u)!=0||
                        (video?length!=Resources.Descriptor.PayloadBytes||frameCount!=0||first!=0:
                            frameCount<1||frameCount>Resources.Descriptor.Audio!.MaxFramesPerPacket||
                            length!=(long)frameCount*(long)Resources.Descriptor.Audio!.Channels*sizeof(float)||
                            first>ulong.MaxValue-(uint)frameCount||duration!=(long)Math.Round(frameCount*(double)TransportClock.Frequency/
                                Resources.Descriptor.Audio!.SampleRate)))
                        throw new TransportException("malformedRequest","Invalid completed packet header.");
                    var payload=GC.AllocateUninitializedArray<byte>(checked((int)length));
                    byte* pointer=null;view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
                    try{new ReadOnlySpan<byte>(pointer+view.PointerOffset+off+PayloadOffset,payload.Length).CopyTo(payload);}
                    finally{view.SafeMemoryMappedViewHandle.ReleasePointer();}
                    if(!video)
                    {
                        // The bytes are viewed as floats without copying, and each sample must be
                        // finite.
                        var samples=MemoryMarshal.Cast<byte,float>((ReadOnlySpan<byte>)payload);
                        for(int i=0;i<samples.Length;i++)if(!float.IsFinite(samples[i]))
                            throw new TransportException("malformedRequest","Non-finite PCM sample.");
                    }
                    // A gap is flagged as a discontinuity when sequences skip (cursor 4, packet 6)
                    // or when an audio packet does not start where the previous one ended.
                    bool missing=sequence!=cursor+1||(!video&&haveSample&&first!=nextSample);
                    result.Add(new ReceivedPacket(Resources.Descriptor.TrackId,Resources.GenerationId,sequence,timestamp,duration,
                        (flags&1)!=0||missing,first,frameCount,payload));
                    cursor=sequence;
                    // After 480 frames from sample 1000, the next audio packet is expected at
                    // 1480.
                    nextSample=video?0:first+(uint)frameCount;haveSample=!video;
            }finally{mutexes[slot].ReleaseMutex();}
        }
        return result;
        }
    }
    public void Dispose()
    {
        lock(gate)
        {
        // Taking gate waits out a running Write or Read; later calls return at once.
        if(disposed)return;disposed=true;available?.Dispose();
        foreach(var mutex in mutexes)mutex?.Dispose();
        view?.Dispose();mapping?.Dispose();
        }
    }
}
