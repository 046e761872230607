/*
 * Exposes a newline-delimited JSON request/response channel over a named pipe restricted to the
 * current user. The constructor writes a discovery file holding the pipe name and process id, then
 * starts the server loop. The loop serves one client at a time: it reads one JSON line, passes it
 * to the supplied handler, and writes back one JSON line with ok and either result or message.
 * Dispose stops the loop and deletes the discovery file if that file still names this pipe.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
namespace BelbeFen;
/// <summary>
/// The pipe name includes the process id and a new GUID, so clients have to learn it from the
/// discovery file.
/// </summary>
internal sealed class LauncherTestControl:IDisposable{private readonly Func<JsonElement,Task<object>>handle;private readonly string pipeName="dramevik-test-"+Environment.ProcessId+"-"+Guid.NewGuid().ToString("N");private readonly string discovery;private readonly CancellationTokenSource stop=new();
/// <summary>
/// Run is started without being awaited. Any existing discovery file with the same name is
/// overwritten, and generation is always 1.
/// </summary>
public LauncherTestControl(Func<JsonElement,Task<object>>handle,string discoveryName="staging.json"){this.handle=handle;var dir=Path.Combine(LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DrameVik","TestControl");Directory.CreateDirectory(dir);discovery=Path.Combine(dir,discoveryName);File.WriteAllText(discovery,JsonSerializer.Serialize(new{pipe=pipeName,pid=Environment.ProcessId,generation=1}));_=Run();}
/// <summary>
/// Each connection gets a 30-second deadline linked to stop. Reading one char at a time consumes
/// nothing past the newline. An oversized request (over 131072 chars) or an expired deadline drops
/// the connection with no reply, and only the exception type name is logged. Handler errors reply
/// {"ok":false,"message":...}, while a handler that returns 5 replies {"ok":true,"result":5}.
/// </summary>
private async Task Run(){while(!stop.IsCancellationRequested){try{using var pipe=new NamedPipeServerStream(pipeName,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.CurrentUserOnly|PipeOptions.Asynchronous);await pipe.WaitForConnectionAsync(stop.Token);using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);deadline.CancelAfter(TimeSpan.FromSeconds(30));using var reader=new StreamReader(pipe,Encoding.UTF8,false,4096,leaveOpen:true);var input=new StringBuilder();var one=new char[1];while(await reader.ReadAsync(one.AsMemory(),deadline.Token)>0&&one[0]!='\n'){input.Append(one[0]);if(input.Length>131072)throw new InvalidDataException("Request too large");}object output;try{using var doc=JsonDocument.Parse(input.ToString());var result=await handle(doc.RootElement.Clone());output=new{ok=true,result};}catch(Exception e){output=new{ok=false,message=e.Message};}using var writer=new StreamWriter(pipe,new UTF8Encoding(false),4096,leaveOpen:true){AutoFlush=true};await writer.WriteLineAsync(JsonSerializer.Serialize(output).AsMemory(),deadline.Token);}catch(OperationCanceledException){}catch(Exception e){Logger.Debug("[TestControl] "+e.GetType().Name);}}}
/// <summary>
/// The Contains check keeps this instance from deleting a discovery file that has since been
/// rewritten for another pipe.
/// </summary>
public void Dispose(){stop.Cancel();try{if(File.Exists(discovery)&&File.ReadAllText(discovery).Contains(pipeName))File.Delete(discovery);}catch{}}}
