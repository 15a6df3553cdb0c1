/*
 * Runs a self-test of the recording pipeline and checks shipped dependencies, and also builds WAV
 * files and passes a window-activation signal between processes. Run drives a
 * ConversationSegmenter into an EncryptedSpool, then a ShiftAudioJournal, with one random key, and
 * asserts the sizes, order, acknowledgement, crash recovery and tamper rejection. Each passing
 * Require adds one to a shared counter, which Run returns. VerifyRuntime compares SHA-256 hashes
 * against a manifest. WindowActivation sends and listens on a per-user named pipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace LantaRia.Desktop;
public static class SoftwareChecks
{
 /// <summary>
 /// Shared static state, so concurrent calls to Run would mix their counts.
 /// </summary>
 static int checks;
 static void Require(bool condition,string reason){if(!condition)throw new InvalidDataException(reason);checks++;}
 public static int Run(string root)
 {
  Directory.CreateDirectory(root);checks=0;
  var key=RandomNumberGenerator.GetBytes(32);
  using var spool=new EncryptedSpool(Path.Combine(root,"spool"),key);
  var shift=new ShiftInfo(Guid.NewGuid().ToString("N"),DateTimeOffset.UtcNow.AddHours(1),"active","employee","company",null,null,null,false,null);
  var segmenter=new ConversationSegmenter(spool,shift);
  var speech=new byte[32000];
  segmenter.Feed(speech,true);
  // 32000 bytes is 16000 samples at 2 bytes each. The later asserts expect the 90 unflagged feeds
  // to close the first segment at exactly 48000 samples.
  for(int i=0;i<90;i++)segmenter.Feed(speech,false);
  var first=spool.Records().Single();
  Require(first.EndSample-first.StartSample==48000,"Длинная пауза должна сохранять только две секунды контекста");
  Require(spool.Samples(first.Id)==48000,"Длительность PCM должна соответствовать диапазону");
  segmenter.Feed(speech,true);segmenter.Finish();
  var second=spool.Records().Single(x=>x.Id!=first.Id);
  Require(second.StartSample>=first.EndSample,"Диалоги не должны пересекаться");
  Require(second.Sequence==1,"Части должны сохранять порядок");
  spool.Acknowledge(first);
  Require(spool.Records().Single(x=>x.Id==first.Id).State=="accepted","Подтверждение должно сохраняться");
  // After acknowledgement the record's folder must hold no .segment files.
  Require(Directory.GetFiles(Path.Combine(root,"spool",first.Id),"*.segment").Length==0,"Аудио можно удалить только после подтверждения");
  var raw=Guid.NewGuid().ToString("N");
  using(var journal=new ShiftAudioJournal(Path.Combine(root,"raw"),key,raw))
  {
   // Ten appends give 320000 bytes in total. The expected five records mean one checkpoint per two
   // appends.
   for(int i=0;i<10;i++)journal.Append(speech,i*EncryptedSpool.SampleRate);
   var all=journal.Read().ToArray();
   Require(all.Sum(x=>x.Pcm.Length)==320000,"Тишина всей смены должна сохраняться");
   Require(all.Length==5,"Контрольные точки должны быть каждые две секунды");
   // Starting at sample 300000 leaves a jump after the earlier audio, and the last record must
   // keep that start rather than follow on from it.
   journal.Append(speech,300000L);journal.Flush();
   var after=journal.Read().Last();
   Require(after.StartSample==300000,"Отключение устройства должно оставлять явный разрыв");
  }
  var crashed=Guid.NewGuid().ToString("N");
  // The journal is left undisposed so that a second instance reads it as if after a crash. The
  // 80000 bytes should recover as exactly ChunkBytes, with the incomplete tail dropped.
  var partial=new ShiftAudioJournal(Path.Combine(root,"raw"),key,crashed);
  partial.Append(new byte[80000],0);
  using(var recovered=new ShiftAudioJournal(Path.Combine(root,"raw"),key,crashed))Require(recovered.Read().Sum(x=>x.Pcm.Length)==EncryptedSpool.ChunkBytes,"После сбоя должны восстановиться целые контрольные точки");
  partial.Dispose();
  string file=Directory.GetFiles(Path.Combine(root,"spool",second.Id),"*.segment").First();
  // Flipping one bit of the last stored byte must make ReadSegment throw CryptographicException.
  var bytes=File.ReadAllBytes(file);bytes[^1]^=1;File.WriteAllBytes(file,bytes);
  bool rejected=false;
  try{spool.ReadSegment(second.Id,0);}catch(CryptographicException){rejected=true;}
  Require(rejected,"");
  // Wipes the key once all checks have passed. If a check fails, the exception skips this line.
  CryptographicOperations.ZeroMemory(key);
  return checks;
 }
 public static void VerifyRuntime(string assets)
 {
  string manifest=Path.Combine(assets,"runtime-integrity.json");
  if(!File.Exists(manifest))throw new InvalidDataException("Отсутствует перечень контрольных сумм зависимостей");
  var expected=JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllBytes(manifest),DesktopJson.Options)??throw new InvalidDataException();
  string[] required=["tools/ffmpeg.exe","tools/curl.exe","tools/curl-ca-bundle.crt","models/silero_vad.onnx","LantaRia.Core.dll","LANTARIA.Engine.dll"];
  foreach(string item in required)if(!expected.ContainsKey(item))throw new InvalidDataException("Неполный комплект зависимостей");
  // The trailing separator stops a sibling folder whose name only starts with the assets path from
  // passing the prefix test.
  string prefix=Path.GetFullPath(assets).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
  foreach(var item in expected)
  {
   string file=Path.GetFullPath(Path.Combine(assets,item.Key));
   // Manifest keys that resolve outside assets, such as ones using "..", are rejected before any
   // file is opened.
   if(!file.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)||!File.Exists(file))throw new InvalidDataException("Зависимость отсутствует");
   using var reader=File.OpenRead(file);
   string actual=Convert.ToHexString(SHA256.HashData(reader));
   if(!actual.Equals(item.Value,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("Зависимость не прошла проверку");
  }
 }
}
/// <summary>
/// Writes a 44-byte header for mono 16-bit PCM with a fixed byte rate of 32000 and a block align of
/// 2. For example, 32000 PCM bytes give a RIFF size of 32036 and a 32044-byte array.
/// </summary>
public static class WaveAudio{public static byte[] FromPcm(byte[] pcm){using var mem=new MemoryStream();using(var w=new BinaryWriter(mem,Encoding.ASCII,true)){w.Write(Encoding.ASCII.GetBytes("RIFF"));w.Write(pcm.Length+36);w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));w.Write(16);w.Write((short)1);w.Write((short)1);w.Write(EncryptedSpool.SampleRate);w.Write(32000);w.Write((short)2);w.Write((short)16);w.Write(Encoding.ASCII.GetBytes("data"));w.Write(pcm.Length);w.Write(pcm);}return mem.ToArray();} }
public static class WindowActivation
{
 /// <summary>
 /// Waits up to 1500 ms to connect. IO and timeout errors are swallowed, so the call does nothing
 /// when no listener is running.
 /// </summary>
 public static void Send(){try{using var pipe=new NamedPipeClientStream(".",PrivateStore.PipeName+"-window",PipeDirection.Out);pipe.Connect(1500);using var writer=new StreamWriter(pipe){AutoFlush=true};writer.WriteLine("activate");}catch(IOException){}catch(TimeoutException){}}
 public static async Task Listen(Action activate,CancellationToken ct)
 {
  while(!ct.IsCancellationRequested)
  {
   // Each server instance serves one connection, so a new one is made on every pass.
   // CurrentUserOnly limits clients to the same user. Cancelling during the wait throws out of the
   // loop, and finally still disposes the pipe.
   var pipe=new NamedPipeServerStream(PrivateStore.PipeName+"-window",PipeDirection.In,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous|PipeOptions.CurrentUserOnly);
   try
   {
    await pipe.WaitForConnectionAsync(ct);
    using var reader=new StreamReader(pipe);
    if(await reader.ReadLineAsync(ct)=="activate")activate();
   }
   finally{await pipe.DisposeAsync();}
  }
 }
}
