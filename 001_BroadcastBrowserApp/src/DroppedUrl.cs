/*
 * Turns a drag-and-drop payload in one of the listed formats into one absolute URL, or null.
 * Streams are copied to bytes, bytes are decoded by format, and the text is trimmed and checked
 * for control characters and scheme.
 */
using System.Globalization;using System.IO;using System.Linq;using System.Text;using System.Windows;
namespace BroadcastBrowser.App;
static class DroppedUrl{
	internal static readonly string[] Formats=["UniformResourceLocatorW","UniformResourceLocator","text/uri-list","UnicodeText","Text"];
	internal static string? Read(string format,object data){
		string? text=data as string;
		// The stream is read from its start, and its position is put back afterwards even if
		// copying throws.
		if(data is Stream stream){long begin=stream.CanSeek?stream.Position:0;try{if(stream.CanSeek)stream.Position=0;using MemoryStream memory=new();stream.CopyTo(memory);data=memory.ToArray();}finally{if(stream.CanSeek)stream.Position=begin;}}
		if(data is byte[] bytes){
			Encoding encoding=Encoding.UTF8;if(format is "UniformResourceLocatorW" or "UnicodeText")encoding=Encoding.Unicode;else if(format is "UniformResourceLocator" or "Text"){Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);encoding=Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage);}
			text=encoding.GetString(bytes);
		}
		if(text==null)return null;
		text=text.TrimEnd('\0').Trim().TrimStart('\uFEFF');
		if(format=="text/uri-list")text=text.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries).Select(line=>line.Trim()).FirstOrDefault(line=>!line.StartsWith('#'));
		if(string.IsNullOrWhiteSpace(text)||text.Any(char.IsControl))return null;
		// Only http, https, file and about pass, and the text must begin with that scheme, so a
		// bare path that Uri reads as a file URI is rejected.
		return Uri.TryCreate(text,UriKind.Absolute,out Uri? target)&&target.Scheme is "http" or "https" or "file" or "about"&&text.StartsWith(target.Scheme+":",StringComparison.OrdinalIgnoreCase)?target.AbsoluteUri:null;
	}
}
