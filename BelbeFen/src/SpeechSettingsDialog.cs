/*
 * Decides whether a chat, gift or other speech event should be read aloud, and offers a dialog for
 * editing the preferences that drive that decision. SpeechPreferences.Normalize clamps every
 * setting, and both the policy and the dialog pass values through it. Configure swaps in a new
 * normalized copy and clears the history. Prepare then filters each event under a lock and returns
 * the text to speak, or null. The dialog builds a two-column form from the current values and, on
 * Save, stores a freshly normalized record in Result.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace BelbeFen;
internal sealed record SpeechPreferences(int Rate = 0, bool ReadNames = true, int CooldownSeconds = 3, int MaxCommentLength = 200,
 bool BlockLinks = true, bool BlockRepeats = true, bool BlockLetterSpam = true, int MinimumGiftCoins = 0, int QueueLimit = 20,
 int QueueAgeSeconds = 30, string AllowedUsers = "", string BlockedUsers = "", string BlockedWords = "")
{
 /// <summary>
 /// Each number is clamped to the same range its dialog control allows, so Rate 9 becomes 5 and
 /// QueueLimit 0 becomes 1. Null list texts become empty, and each list text is cut to 4000
 /// characters, matching the text boxes' MaxLength.
 /// </summary>
 internal SpeechPreferences Normalize() => this with { Rate = Math.Clamp(Rate,-5,5), CooldownSeconds = Math.Clamp(CooldownSeconds,0,120), MaxCommentLength = Math.Clamp(MaxCommentLength,20,1000), MinimumGiftCoins = Math.Clamp(MinimumGiftCoins,0,100000), QueueLimit = Math.Clamp(QueueLimit,1,100), QueueAgeSeconds = Math.Clamp(QueueAgeSeconds,5,120), AllowedUsers = (AllowedUsers ?? "")[..Math.Min((AllowedUsers ?? "").Length,4000)], BlockedUsers = (BlockedUsers ?? "")[..Math.Min((BlockedUsers ?? "").Length,4000)], BlockedWords = (BlockedWords ?? "")[..Math.Min((BlockedWords ?? "").Length,4000)] };
}
internal sealed class SpeechEventPolicy
{
 private readonly object _gate=new();
 private SpeechPreferences _settings=new(0,true,3,200,true,true,true,0,20,30,"","","");
 /// <summary>
 /// Maps case-insensitive event and text keys to the time they were last accepted. Thresholds below
 /// treat that time, and the now argument, as milliseconds.
 /// </summary>
 private readonly Dictionary<string,long> _recent=new(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// The history is cleared, so cooldowns from the previous settings do not carry over.
 /// </summary>
 internal void Configure(SpeechPreferences settings){lock(_gate){_settings=settings.Normalize();_recent.Clear();}}
 internal string? Prepare(SpeechEvents kind,string? user,string? identity,string? body,int coins,long now)
 {
  lock(_gate)
  {
   // Leading @ is stripped here because Entries strips it from list entries too.
   var settings=_settings; identity=(identity??"").Trim().TrimStart('@'); var allow=Entries(settings.AllowedUsers);
   // A blocked user is rejected even if also allowed. A non-empty allow list rejects everyone not
   // on it, including events with an empty identity.
   if(Entries(settings.BlockedUsers).Contains(identity) || (allow.Count>0 && !allow.Contains(identity))) return null;
   body=(body??"").Trim(); if(body.Length==0) return null;
   if(kind==SpeechEvents.Gift && coins<settings.MinimumGiftCoins) return null;
   if(kind==SpeechEvents.Chat)
   {
    if(body.Length>settings.MaxCommentLength) return null;
    if(settings.BlockLinks && Regex.IsMatch(body,@"(?i)(https?://|www\.|\b[\p{L}\p{N}-]+\.(com|net|org|io|gg|tv|co)\b)")) return null;
    // Matches one character repeated eight or more times in a row; because of IgnoreCase,
    // "aAaAaAaA" also counts.
    if(settings.BlockLetterSpam && Regex.IsMatch(body,@"(.)\1{7,}",RegexOptions.IgnoreCase)) return null;
    // This is a substring test, so a blocked word also matches inside longer words.
    if(Entries(settings.BlockedWords).Any(w=>body.Contains(w,StringComparison.OrdinalIgnoreCase))) return null;
   }
   // When identity is empty, the display name becomes the history key instead.
   var key=identity.Length>0?identity:user ?? "";
   var eventKey="event:"+kind+":"+key; var repeatKey="text:"+key+":"+body;
   // The cooldown is per user and per event kind. With 3 seconds, last 10000 and now 12500, the
   // gap of 2500 is under 3000, so the event is rejected.
   if(settings.CooldownSeconds>0 && _recent.TryGetValue(eventKey,out var last) && now-last<settings.CooldownSeconds*1000L) return null;
   if(kind==SpeechEvents.Chat && settings.BlockRepeats && _recent.TryGetValue(repeatKey,out var lastRepeat) && now-lastRepeat<15000) return null;
   // Pruning only runs for events that pass every check. Entries older than 120 seconds, the
   // largest possible cooldown, are dropped.
   foreach(var old in _recent.Where(x=>now-x.Value>120000).Select(x=>x.Key).ToArray()) _recent.Remove(old);
   if(_recent.Count>5000) _recent.Clear();
   // Only accepted events are recorded, so rejected ones never extend a cooldown.
   _recent[eventKey]=now; if(kind==SpeechEvents.Chat) _recent[repeatKey]=now;
   return settings.ReadNames && !string.IsNullOrWhiteSpace(user)?user.Trim()+": "+body:body;
  }
 }
 /// <summary>
 /// Splits on line breaks and commas, trims each entry and strips a leading @. The result is a
 /// case-insensitive set.
 /// </summary>
 private static HashSet<string> Entries(string value)=>value.Split(new[]{'\r','\n',','},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).Where(x=>x.Length>0).Select(x=>x.TrimStart('@')).ToHashSet(StringComparer.OrdinalIgnoreCase);
}
internal sealed class SpeechSettingsDialog : Form
{
 /// <summary>
 /// Cancel leaves this as the normalized input; only Save replaces it.
 /// </summary>
 internal SpeechPreferences Result { get; private set; }
 internal SpeechSettingsDialog(SpeechPreferences value)
 {
  // Normalizing first keeps each value inside its NumericUpDown Minimum/Maximum. Setting Value out
  // of range would throw.
  Result=value.Normalize(); Text=L.T("Speech settings"); StartPosition=FormStartPosition.CenterParent; ClientSize=new Size(620,650); MinimumSize=new Size(500,420);
  BackColor=Color.FromArgb(34,24,48); ForeColor=Color.White; Font=new Font(UiTypography.FamilyName,9F); MinimizeBox=false; MaximizeBox=false;
  // RightToLeft flow places Save, added first, at the far right.
  var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=58,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(10),WrapContents=false};
  var save=new Button{Text=L.T("Save"),Width=120,Height=36,BackColor=Color.FromArgb(255,211,80),ForeColor=Color.Black}; var cancel=new Button{Text=L.T("Cancel"),Width=110,Height=36,DialogResult=DialogResult.Cancel};
  buttons.Controls.Add(save); buttons.Controls.Add(cancel);
  var body=new Panel{Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(16)};
  var table=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=2,Padding=new Padding(0,0,18,10)};
  table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,58)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,42));
  var row=0;
  // Each helper call appends one table row, so the order of these calls is the display order.
  var rate=Number("Speech speed (-5 to +5)",Result.Rate,-5,5); var names=Check("Read viewer names",Result.ReadNames); var cooldown=Number("Per-user cooldown (seconds)",Result.CooldownSeconds,0,120);
  var length=Number("Maximum comment length",Result.MaxCommentLength,20,1000); var links=Check("Skip comments containing links",Result.BlockLinks); var repeats=Check("Skip repeated comments (15 seconds)",Result.BlockRepeats); var spam=Check("Skip repeated-letter spam",Result.BlockLetterSpam);
  var gift=Number("Minimum gift value (coins)",Result.MinimumGiftCoins,0,100000); var limit=Number("Maximum queued messages",Result.QueueLimit,1,100); var age=Number("Discard after (seconds)",Result.QueueAgeSeconds,5,120);
  var allow=Multi("Allowed @usernames (empty = everyone)",Result.AllowedUsers); var block=Multi("Blocked @usernames",Result.BlockedUsers); var words=Multi("Blocked words / phrases",Result.BlockedWords);
  void Add(string title,Control input){table.RowCount=++row;table.RowStyles.Add(new RowStyle(SizeType.AutoSize));table.Controls.Add(new Label{Text=L.T(title),AutoSize=true,MaximumSize=new Size(320,0),Margin=new Padding(0,8,8,8)},0,row-1);input.Margin=new Padding(0,5,0,5);input.Anchor=AnchorStyles.Left|AnchorStyles.Right;table.Controls.Add(input,1,row-1);}
  NumericUpDown Number(string title,int val,int min,int max){var n=new NumericUpDown{Minimum=min,Maximum=max,Value=val,Width=140};Add(title,n);return n;}
  CheckBox Check(string title,bool val){var value=new CheckBox{Checked=val,AutoSize=true};Add(title,value);return value;}
  TextBox Multi(string title,string val){var value=new TextBox{Text=val,Multiline=true,Height=62,ScrollBars=ScrollBars.Vertical,MaxLength=4000};Add(title,value);return value;}
  // The note goes into the row after the last input and spans both columns.
  var note=new Label{Text=L.T("One entry per line. Use TikTok usernames, not display names."),AutoSize=true,Margin=new Padding(0,10,0,8)};table.Controls.Add(note,0,row);table.SetColumnSpan(note,2);
  body.Controls.Add(table); Controls.Add(body); Controls.Add(buttons); AcceptButton=save; CancelButton=cancel;
  // Values are rebuilt in the record's parameter order and normalized again before the dialog
  // closes with OK.
  save.Click+=(_,_)=>{Result=new SpeechPreferences((int)rate.Value,names.Checked,(int)cooldown.Value,(int)length.Value,links.Checked,repeats.Checked,spam.Checked,(int)gift.Value,(int)limit.Value,(int)age.Value,allow.Text,block.Text,words.Text).Normalize();DialogResult=DialogResult.OK;Close();};
 }
}
