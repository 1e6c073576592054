/*
 * Describes video and audio stream formats as immutable records whose init-only properties carry
 * defaults. Static factories fill in the stride and colour settings for each numbered pixel
 * layout. Row stride and payload size are derived from the layout, partly through VideoFormats.Get
 * for bytes per pixel and bits per component. The properties accept any value, so a format built
 * with an object initializer is only known to be consistent after the record's internal Validate
 * returns without throwing ArgumentException.
 */
using System;
using System.Linq;
using System.Numerics;

namespace Zenvarex.Transport;

/// <summary>
/// Values are set only through object initializers or with-expressions, and unset properties keep
/// the field defaults below. A plain new VideoFormat is therefore pixel format 1, progressive, 60/1
/// rate, fixed cadence, identity matrix and full range, with zero width, height and stride.
/// </summary>
public sealed record VideoFormat
{
    private readonly uint _pixelFormat = 1u;

    private readonly int _width;

    private readonly int _height;

    private readonly int _stride;

    private readonly int _rateNumerator = 60;

    private readonly int _rateDenominator = 1;

    private readonly string _cadence = "fixed";

    private readonly int _pixelAspectNumerator = 1;

    private readonly int _pixelAspectDenominator = 1;

    private readonly string _scan = "progressive";

    private readonly string _primaries = "unknown";

    private readonly string _transfer = "unknown";

    private readonly string _matrix = "identity";

    private readonly string _range = "full";

    private readonly AlphaMode _alpha;

    public uint PixelFormat
    {
        get
        {
            return _pixelFormat;
        }
        init
        {
            _pixelFormat = value;
        }
    }

    public int Width
    {
        get
        {
            return _width;
        }
        init
        {
            _width = value;
        }
    }

    public int Height
    {
        get
        {
            return _height;
        }
        init
        {
            _height = value;
        }
    }

    public int Stride
    {
        get
        {
            return _stride;
        }
        init
        {
            _stride = value;
        }
    }

    public int RateNumerator
    {
        get
        {
            return _rateNumerator;
        }
        init
        {
            _rateNumerator = value;
        }
    }

    public int RateDenominator
    {
        get
        {
            return _rateDenominator;
        }
        init
        {
            _rateDenominator = value;
        }
    }

    public string Cadence
    {
        get
        {
            return _cadence;
        }
        init
        {
            _cadence = value;
        }
    }

    public int PixelAspectNumerator
    {
        get
        {
            return _pixelAspectNumerator;
        }
        init
        {
            _pixelAspectNumerator = value;
        }
    }

    public int PixelAspectDenominator
    {
        get
        {
            return _pixelAspectDenominator;
        }
        init
        {
            _pixelAspectDenominator = value;
        }
    }

    public string Scan
    {
        get
        {
            return _scan;
        }
        init
        {
            _scan = value;
        }
    }

    public string Primaries
    {
        get
        {
            return _primaries;
        }
        init
        {
            _primaries = value;
        }
    }

    public string Transfer
    {
        get
        {
            return _transfer;
        }
        init
        {
            _transfer = value;
        }
    }

    public string Matrix
    {
        get
        {
            return _matrix;
        }
        init
        {
            _matrix = value;
        }
    }

    public string Range
    {
        get
        {
            return _range;
        }
        init
        {
            _range = value;
        }
    }

    public AlphaMode Alpha
    {
        get
        {
            return _alpha;
        }
        init
        {
            _alpha = value;
        }
    }

    /// <summary>
    /// Whole-frame byte count, stride times height, computed in long so a large stride times 16384
    /// rows cannot overflow int; Validate caps it at 536870912 bytes.
    /// </summary>
    public long PayloadBytes => checked((long)Stride * (long)Height);

    /// <summary>
    /// Pixel format 1 at 4 bytes per pixel, with the record's default identity matrix and full
    /// range; 1920 wide gives a stride of 7680.
    /// </summary>
    public static VideoFormat Bgra(
        int width,
        int height,
        int rateNumerator = 60,
        int rateDenominator = 1
    )
    {
        return new VideoFormat
        {
            Width = width,
            Height = height,
            Stride = checked(width * 4),
            RateNumerator = rateNumerator,
            RateDenominator = rateDenominator
        };
    }

    /// <summary>
    /// Pixel format 2 at 2 bytes per pixel; the rec709 matrix and limited range are set here
    /// because Validate rejects format 2 with the identity matrix default.
    /// </summary>
    public static VideoFormat Uyvy(
        int width,
        int height,
        int rateNumerator = 60,
        int rateDenominator = 1
    )
    {
        return new VideoFormat
        {
            PixelFormat = 2u,
            Width = width,
            Height = height,
            Stride = checked(width * 2),
            RateNumerator = rateNumerator,
            RateDenominator = rateDenominator,
            Primaries = "rec709",
            Transfer = "rec709",
            Matrix = "rec709",
            Range = "limited"
        };
    }

    /// <summary>
    /// Stride rounds the width up to whole 48-pixel groups of 128 bytes. Width 1280 gives 1327/48 =
    /// 27 groups, so 3456 bytes, which is wider than the 3424 active bytes ActiveRowBytes reports.
    /// Width 1920 gives 5120 for both.
    /// </summary>
    public static VideoFormat V210(
        int width,
        int height,
        int rateNumerator = 60,
        int rateDenominator = 1
    )
    {
        return new VideoFormat
        {
            PixelFormat = 3u,
            Width = width,
            Height = height,
            Stride = checked((width + 47) / 48 * 128),
            RateNumerator = rateNumerator,
            RateDenominator = rateDenominator,
            Primaries = "rec709",
            Transfer = "rec709",
            Matrix = "rec709",
            Range = "limited"
        };
    }

    /// <summary>
    /// Pixel format 4 at 4 bytes per pixel; Validate requires Alpha to be Opaque for this format,
    /// and this factory leaves Alpha at its default.
    /// </summary>
    public static VideoFormat R210(
        int width,
        int height,
        int rateNumerator = 60,
        int rateDenominator = 1
    )
    {
        return new VideoFormat
        {
            PixelFormat = 4u,
            Width = width,
            Height = height,
            Stride = checked(width * 4),
            RateNumerator = rateNumerator,
            RateDenominator = rateDenominator
        };
    }

    /// <summary>
    /// Pixel format 5 at 16 bytes per pixel; 1920 wide gives a stride of 30720 bytes.
    /// </summary>
    public static VideoFormat BgraFloat(
        int width,
        int height,
        int rateNumerator = 60,
        int rateDenominator = 1
    )
    {
        return new VideoFormat
        {
            PixelFormat = 5u,
            Width = width,
            Height = height,
            Stride = checked(width * 16),
            RateNumerator = rateNumerator,
            RateDenominator = rateDenominator
        };
    }

    /// <summary>
    /// Layouts 2 and 3 go to their dedicated factories so they get their colour settings and
    /// 48-pixel padding. Any other layout takes its bytes per pixel from VideoFormats.Get and keeps
    /// the identity matrix and full range.
    /// </summary>
    public static VideoFormat Packed(
        uint layout,
        int width,
        int height,
        int rateNumerator = 60,
        int rateDenominator = 1
    )
    {
        if (layout == 3)
        {
            return V210(width, height, rateNumerator, rateDenominator);
        }

        if (layout == 2)
        {
            return Uyvy(width, height, rateNumerator, rateDenominator);
        }

        return new VideoFormat
        {
            PixelFormat = layout,
            Width = width,
            Height = height,
            Stride =
                layout == 3
                    ? checked((width + 47) / 48 * 128)
                    : checked(width * VideoFormats.Get(layout).BytesPerPixel),
            RateNumerator = rateNumerator,
            RateDenominator = rateDenominator
        };
    }

    /// <summary>
    /// Bytes of a row that hold pixel data, excluding padding; Validate requires Stride to be at
    /// least this.
    /// </summary>
    public int ActiveRowBytes
    {
        get
        {
            if (PixelFormat != 3)
            {
                return checked(Width * VideoFormats.Get(PixelFormat).BytesPerPixel);
            }

            // Format 3 packs 6 pixels into 16 bytes, so the width is rounded up to a whole group:
            // width 1280 gives 1285/6 = 214 groups, so 3424 bytes.
            return checked((Width + 5) / 6 * 16);
        }
    }

    /// <summary>
    /// Changes nothing; it throws the same ArgumentException message whichever rule fails, so
    /// callers cannot tell which check broke.
    /// </summary>
    internal void Validate()
    {
        // Formats 2 and 3 need an even width, Opaque alpha, one of three named matrices and full
        // or limited range. Every other format must keep the identity matrix and full range.
        bool flag =
            PixelFormat == 2
            || PixelFormat == 3;
        // Short-circuit order matters: Width is bounded before ActiveRowBytes multiplies it.
        // RateNumerator may be zero, but the denominator may not. Format 3 needs a stride that is
        // a multiple of 16. Formats of 4 or more bytes per pixel need a stride that is a multiple
        // of 4, or of 2 when BitsPerComponent is 16.
        if (
            Width < 1
            || Width > 16384
            || Height < 1
            || Height > 16384
            || Stride < ActiveRowBytes
            || PayloadBytes > 536870912
            || RateNumerator < 0
            || RateDenominator <= 0
            || PixelAspectNumerator <= 0
            || PixelAspectDenominator <= 0
            || !Enum.IsDefined(Alpha)
            || (Cadence != "fixed" && Cadence != "variable")
            || Scan != "progressive"
            || (
                Primaries != "unknown"
                && Primaries != "rec601_525"
                && Primaries != "rec601_625"
                && Primaries != "rec709"
                && Primaries != "rec2020"
            )
            || (
                Transfer != "unknown"
                && Transfer != "linear"
                && Transfer != "srgb"
                && Transfer != "rec709"
                && Transfer != "pq"
                && Transfer != "hlg"
            )
            || (
                flag
                && (
                    Width % 2 != 0
                    || Alpha != AlphaMode.Opaque
                    || (
                        Matrix != "rec601"
                        && Matrix != "rec709"
                        && Matrix != "rec2020_ncl"
                    )
                    || (Range != "full" && Range != "limited")
                )
            )
            || (
                !flag
                && (Matrix != "identity" || Range != "full")
            )
            || (
                PixelFormat == 4
                && Alpha != AlphaMode.Opaque
            )
            || (
                PixelFormat == 3
                && Stride % 16 != 0
            )
            || (
                VideoFormats.Get(PixelFormat).BytesPerPixel >= 4
                && Stride
                    % (
                        VideoFormats.Get(PixelFormat).BitsPerComponent == 16
                            ? 2
                            : 4
                    )
                    != 0
            )
        )
        {
            throw new ArgumentException("Invalid or unsupported video format.");
        }
    }
}

/// <summary>
/// Audio whose only accepted sample format is 1, sized at 4 bytes per sample. The defaults describe
/// 48 kHz stereo with 960-frame packets, which is 20 ms.
/// </summary>
public sealed record AudioFormat
{
    private readonly uint _sampleFormat = 1u;

    private readonly int _sampleRate = 48000;

    private readonly int _channels = 2;

    /// <summary>
    /// Speaker-position bits 0 to 17, where 3 selects frontLeft and frontRight. A value of 0 means
    /// no mask, and then the labels are checked only for count and length.
    /// </summary>
    private readonly uint _channelMask = 3u;

    /// <summary>
    /// Record equality compares this array by reference, so two formats whose labels are equal but
    /// held in separate arrays are not equal.
    /// </summary>
    private readonly string[] _channelLabels = ["frontLeft", "frontRight"];

    private readonly int _maxFramesPerPacket = 960;

    public uint SampleFormat
    {
        get
        {
            return _sampleFormat;
        }
        init
        {
            _sampleFormat = value;
        }
    }

    public int SampleRate
    {
        get
        {
            return _sampleRate;
        }
        init
        {
            _sampleRate = value;
        }
    }

    public int Channels
    {
        get
        {
            return _channels;
        }
        init
        {
            _channels = value;
        }
    }

    public uint ChannelMask
    {
        get
        {
            return _channelMask;
        }
        init
        {
            _channelMask = value;
        }
    }

    public string[] ChannelLabels
    {
        get
        {
            return _channelLabels;
        }
        init
        {
            _channelLabels = value;
        }
    }

    public int MaxFramesPerPacket
    {
        get
        {
            return _maxFramesPerPacket;
        }
        init
        {
            _maxFramesPerPacket = value;
        }
    }

    /// <summary>
    /// Largest packet size, frames times channels times 4 bytes; the defaults give 960 × 2 × 4 =
    /// 7680.
    /// </summary>
    public long PayloadBytes => checked((long)MaxFramesPerPacket * (long)Channels * 4L);

    /// <summary>
    /// Throws ArgumentException in two stages: first ranges and counts, then, only with a non-zero
    /// mask, the label order.
    /// </summary>
    internal void Validate()
    {
        // A packet may hold at most 20 ms, SampleRate/50 rounded up: 48000 allows 960 frames and
        // 44100 allows 882. The mask may use only the low 18 bits and must set exactly Channels of
        // them.
        if (
            SampleFormat != 1
            || SampleRate < 8000
            || SampleRate > 384000
            || Channels < 1
            || Channels > 64
            || MaxFramesPerPacket < 1
            || MaxFramesPerPacket > (SampleRate + 49) / 50
            || ChannelLabels == null
            || ChannelLabels.Length != Channels
            || ChannelLabels.Any(
                label => string.IsNullOrWhiteSpace(label) || label.Length > 64
            )
            || (
                ChannelMask != 0
                && (
                    (ChannelMask & ~0x3FFFFu) != 0
                    || BitOperations.PopCount(ChannelMask) != Channels
                )
            )
        )
        {
            throw new ArgumentException(
                "Invalid float32 audio format or channel layout."
            );
        }

        // The names are listed in bit order, and each set bit, lowest first, consumes the next
        // label.
        if (ChannelMask != 0)
        {
            string[] array =
            [
                "frontLeft", "frontRight", "frontCenter", "lowFrequency", "backLeft",
                "backRight", "frontLeftOfCenter", "frontRightOfCenter", "backCenter",
                "sideLeft", "sideRight", "topCenter", "topFrontLeft",
                "topFrontCenter", "topFrontRight", "topBackLeft", "topBackCenter",
                "topBackRight"
            ];
            // num never reaches past the labels, because the first stage proved there are exactly
            // Channels set bits and exactly Channels labels. For example, mask 11 (bits 0, 1 and
            // 3) requires frontLeft, frontRight, lowFrequency.
            int num = 0;
            for (int i = 0; i < array.Length; i++)
            {
                if (((int)ChannelMask & (1 << i)) != 0 && ChannelLabels[num++] != array[i])
                {
                    throw new ArgumentException(
                        "Audio labels must match speaker-mask ordering."
                    );
                }
            }
        }
    }
}
