/*
 * Draws 64×64 PNG icons for overlay event types and caches each one as a base64 data URL under a
 * lock on the cache, so each type is drawn once. Decode turns such a URL back into a standalone
 * bitmap.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
namespace BelbeFen;

internal static class EventOverlayArtwork {
	private static readonly Dictionary<string,string> Icons=new();
	internal static bool Supports(string type)=>type is "likes_by_person" or "all_likes" or "super_fan" or "chat" or "follow" or "share" or "viewer_join";
	internal static string DataUrl(string type) { lock(Icons) { if(Icons.TryGetValue(type,out string? cached))return cached;
		using Bitmap bitmap=new(64,64); using Graphics g=Graphics.FromImage(bitmap); g.SmoothingMode=SmoothingMode.AntiAlias;
		// Like events are pink and all others blue, so super_fan gets the heart shape in blue;
		// types other than likes, super_fan, chat and share get the person-with-plus glyph.
		Color color=type is "likes_by_person" or "all_likes" ? Color.FromArgb(255,83,110) : Color.FromArgb(108,207,242);
		using SolidBrush brush=new(color);using Pen pen=new(brush,5){StartCap=LineCap.Round,EndCap=LineCap.Round};
		// The heart is two mirrored Bézier curves sharing endpoints (32,19) and (32,55).
		if(type is "likes_by_person" or "all_likes" or "super_fan") {using GraphicsPath heart=new(); heart.AddBezier(32,55,-15,25,12,-3,32,19); heart.AddBezier(32,19,52,-3,79,25,32,55); g.FillPath(brush,heart);}
		else if(type=="chat") {g.FillEllipse(brush,6,8,52,40);g.FillPolygon(brush,new[]{new Point(15,37),new Point(12,58),new Point(34,42)});}
		else if(type=="share") {g.DrawLines(pen,new[]{new Point(12,49),new Point(12,32),new Point(47,32)});g.FillPolygon(brush,new[]{new Point(38,13),new Point(59,32),new Point(38,49)});}
		else {g.FillEllipse(brush,15,5,23,23);g.FillPie(brush,4,30,45,43,180,180);g.DrawLine(pen,49,30,49,52);g.DrawLine(pen,38,41,59,41);}
		using MemoryStream stream=new();bitmap.Save(stream,ImageFormat.Png);return Icons[type]="data:image/png;base64,"+Convert.ToBase64String(stream.ToArray()); } }
	/// <summary>
	/// It skips 22 characters, the length of "data:image/png;base64,", and copies into a new Bitmap
	/// so the stream and decoded image can be disposed.
	/// </summary>
	internal static Image Decode(string url){using MemoryStream stream=new(Convert.FromBase64String(url[22..]));using Image img=Image.FromStream(stream);return new Bitmap(img);}
}
