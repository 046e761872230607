/*
 * Collects CPU, memory, GPU and Windows details by running a PowerShell script in a hidden child
 * process, and returns its JSON output re-indented. On a start failure, timeout, nonzero exit,
 * empty or oversized output, or unparsable JSON, it returns a one-line fallback built from .NET
 * runtime information.
 */
using System.Diagnostics;using System.Runtime.InteropServices;using System.Text;using System.Text.Json;

namespace BelbeFen {
	internal static class FeedbackHardwareInfo {
		/// <summary>
		/// Each CIM query has its own 2-second timeout and catch, so a failing class sets only its
		/// own key to 'Unavailable'. Output is forced to BOM-less UTF-8 to match
		/// StandardOutputEncoding.
		/// </summary>
		internal const string Query="$ErrorActionPreference='Stop'\n[Console]::OutputEncoding=[System.Text.UTF8Encoding]::new($false)\n$r=[ordered]@{}\n"+
			"try {$r.cpu=@(Get-CimInstance Win32_Processor -OperationTimeoutSec 2 | Select-Object -ExpandProperty Name)} catch {$r.cpu='Unavailable'}\n"+
			"try {$r.memory_bytes=(Get-CimInstance Win32_ComputerSystem -OperationTimeoutSec 2).TotalPhysicalMemory} catch {$r.memory_bytes='Unavailable'}\n"+
			"try {$r.gpus=@(Get-CimInstance Win32_VideoController -OperationTimeoutSec 2 | Select-Object Name,DriverVersion)} catch {$r.gpus='Unavailable'}\n"+
			"try {$r.windows=Get-CimInstance Win32_OperatingSystem -OperationTimeoutSec 2 | Select-Object Caption,Version,BuildNumber,OSArchitecture} catch {$r.windows='Unavailable'}\n"+
			"$r | ConvertTo-Json -Depth 4 -Compress";
		internal static string Collect()=>CollectQuery(Query,6000);
		internal static string CollectQuery(string query,int timeoutMs) {
			string fallback=$"Hardware details unavailable. Windows: {Environment.OSVersion.VersionString}; OS architecture: {RuntimeInformation.OSArchitecture}";
			try {
				ProcessStartInfo info=new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe")){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8};
				// -EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode; this
				// passes the multiline script without argument quoting.
				foreach(string argument in new[]{"-NoLogo","-NoProfile","-NonInteractive","-EncodedCommand",Convert.ToBase64String(Encoding.Unicode.GetBytes(query))}) info.ArgumentList.Add(argument);
				using Process? process=Process.Start(info); if(process==null)return fallback;
				// Stderr is read only to drain its pipe so the child cannot block on a full
				// buffer; its text is ignored.
				Task<string> output=process.StandardOutput.ReadToEndAsync(); process.StandardError.ReadToEndAsync();
				// Kill(true) ends the whole process tree.
				if(!process.WaitForExit(timeoutMs)) { try { process.Kill(true); } catch { } return fallback+" (collection timed out)"; }
				if(process.ExitCode!=0||!output.Wait(500))return fallback;
				// Output that is empty or over 16000 characters falls back; JSON parse errors are
				// caught below.
				string text=output.Result.Trim(); if(text.Length==0||text.Length>16000)return fallback;
				using JsonDocument document=JsonDocument.Parse(text); return JsonSerializer.Serialize(document.RootElement,new JsonSerializerOptions{WriteIndented=true});
			} catch { return fallback; }
		}
	}
}
