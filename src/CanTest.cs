/*
 * Relays diagnostic traffic between a tablet-side CAN adapter and a client-side adapter reached
 * through a local HTTP session, and runs the same relay against an in-memory bench with simulated
 * delays. CanRoute checks the request/response ID pair. CanPump moves requests and replies between
 * two ICanPort ends and logs CanEvent records. CanBridgePort sends J2534 pass-through commands
 * either to a native driver or through an RPC delegate. CanOperatorSession acquires a lease, runs
 * a pump until cancellation, session loss or an error, then releases the lease, while CanBench
 * drives a pump on a virtual clock and checks every frame byte for byte.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
/// <summary>
/// Holds the ID pair for one route: the request ID labels traffic sent toward the client and the
/// response ID labels traffic coming back.
/// </summary>
internal sealed class CanRoute {
 internal readonly uint RequestId,ResponseId;
 internal readonly bool Extended,IsoTp;
 /// <summary>
 /// The ID ceiling follows the frame width, 0x7FF for 11-bit IDs and 0x1FFFFFFF when extended, so
 /// "800" fails in standard mode but passes in extended mode.
 /// </summary>
 internal CanRoute(string request,string response,bool extended,bool iso){uint max=extended?0x1FFFFFFFu:0x7FFu;RequestId=Parse(request,max);ResponseId=Parse(response,max);Extended=extended;IsoTp=iso;
  if(RequestId==ResponseId) throw new ArgumentException(Lang.T("Укажите разные ID запроса и ответа.","Use different request and response IDs."));}
 /// <summary>
 /// Accepts 1 to 8 hex digits with no 0x prefix; empty, overlong, non-hex or above-ceiling input
 /// all raise the same message naming the ceiling.
 /// </summary>
 private static uint Parse(string s,uint max){uint v;if(string.IsNullOrEmpty(s)||s.Length>8||!uint.TryParse(s,NumberStyles.AllowHexSpecifier,CultureInfo.InvariantCulture,out v)||v>max)
   throw new ArgumentException(Lang.T("Введите CAN ID от 0 до ","Enter a hexadecimal CAN ID from 0 to ")+max.ToString("X")+Lang.T(" в HEX без 0x."," without the 0x prefix."));return v;}
 /// <summary>
 /// Pads to the ID width: 0x123 shows as 123 in standard mode and as 00000123 when extended.
 /// </summary>
 internal string Format(bool outgoing){uint value=outgoing?RequestId:ResponseId;return value.ToString(Extended?"X8":"X3");}
}
/// <summary>
/// One log entry; Time is in milliseconds from whichever clock the producer supplies, and Info
/// holds free text or a hex preview.
/// </summary>
internal sealed class CanEvent {
 internal const string ToClient="to-client",ToTablet="to-tablet",Ready="ready";
 internal long Time;internal string Kind;internal string Id;internal string Info;internal int Size;
 /// <summary>
 /// Kinds without a translation, such as bench Note labels or the closing entry, are shown as they
 /// are.
 /// </summary>
 internal string Caption{get{switch(Kind){case ToClient:return Lang.T("К клиенту","To client");case ToTablet:return Lang.T("К планшету","To tablet");case Ready:return Lang.T("Готов","Ready");default:return Kind;}}}
}
/// <summary>
/// Relays between the tablet port (local) and the client port (remote), counting messages and bytes
/// in each direction.
/// </summary>
internal sealed class CanPump {
 private readonly ICanPort local,remote;private readonly CanRoute route;private readonly Func<long> time;private readonly Action<CanEvent> log;private readonly CancellationToken cancel;private readonly Func<bool> alive;internal int OutCount,InCount;internal long Bytes;
 internal CanPump(ICanPort tablet,ICanPort client,CanRoute config,Func<long> clock,Action<CanEvent> sink,CancellationToken token,Func<bool> valid){local=tablet;remote=client;route=config;time=clock;log=sink;cancel=token;alive=valid;}
 /// <summary>
 /// Runs around every blocking call, so cancellation or a lost session stops the relay between
 /// reads and writes rather than after a whole exchange.
 /// </summary>
 private void Check(){cancel.ThrowIfCancellationRequested();if(!alive())throw new IOException(Lang.T("Сеанс прерван. Передача остановлена без повтора.","Session interrupted. Transmission stopped without retrying."));}
 /// <summary>
 /// ISO-TP messages must be 1 to 4095 bytes and raw frames at most 8, with an empty raw frame
 /// allowed; tx=true writes to the client. The log preview keeps 16 bytes, so a 20-byte message
 /// shows 16 hex pairs plus an ellipsis.
 /// </summary>
 private void Transfer(bool tx,byte[] b){Check();if(route.IsoTp?b.Length==0||b.Length>4095:b.Length>8)throw new InvalidDataException(Lang.T("Недопустимый размер сообщения.","Invalid message size."));(tx?remote:local).Write(b);if(tx)OutCount++;else InCount++;Bytes+=b.Length;
  log(new CanEvent{Time=time(),Id=route.Format(tx),Kind=tx?"to-client":"to-tablet",Size=b.Length,Info=BitConverter.ToString(b,0,Math.Min(16,b.Length)).Replace('-',' ')+(b.Length>16?" …":"")});}
 /// <summary>
 /// Raw CAN mode polls both sides once per step, 4 ms on the tablet side and 10 ms on the client
 /// side, and forwards whatever arrived without pairing requests to replies.
 /// </summary>
 internal void Step(){Check();byte[] request=local.Read(route.IsoTp?40:4);Check();if(!route.IsoTp){if(request!=null)Transfer(true,request);Check();byte[] reply=remote.Read(10);if(reply!=null)Transfer(false,reply);return;}
  // ISO-TP mode waits 40 ms for a request, then holds the client side until a final reply arrives
  // or the 5 s deadline passes.
  if(request==null)return;long start=time(),deadline=start+5000;Transfer(true,request);
  // A 3-byte reply 7F, the request's first byte, 78 is the UDS response-pending answer. It is
  // forwarded and moves the deadline to 5 s from now, capped at 30 s after the request: a pending
  // reply at 4 s moves the deadline to 9 s. A packet read at or after the deadline is dropped
  // without being forwarded.
  while(true){Check();long left=deadline-time();if(left<=0)break;byte[] packet=remote.Read((int)Math.Min(250,left));Check();if(time()>=deadline)break;if(packet!=null){bool pending=packet.Length==3&&packet[0]==0x7F&&packet[1]==request[0]&&packet[2]==0x78;Transfer(false,packet);if(!pending)return;deadline=Math.Min(start+30000,time()+5000);}}
  // Reached only after the deadline passes; the request is never resent.
  throw new TimeoutException(Lang.T("Время ответа истекло. Запрос не повторялся.","Response timed out. The request was not repeated."));}
 /// <summary>
 /// Opens the client port before the tablet port and steps until done returns true. Both ports are
 /// disposed in finally even if one close fails. The first close error is logged, and it is thrown
 /// as IOException only when nothing else failed or the failure was a cancellation, which it then
 /// replaces.
 /// </summary>
 internal void Run(Func<bool> done){Exception fault=null;try{Check();remote.Open();Check();local.Open();log(new CanEvent{Time=time(),Kind="ready",Info=Lang.T("Каналы открыты. Ожидание запроса.","Channels open. Waiting for a request.")});while(!done())Step();}catch(Exception ex){fault=ex;throw;}finally{Exception close=null;try{local.Dispose();}catch(Exception ex){close=ex;}try{remote.Dispose();}catch(Exception ex){if(close==null)close=ex;}if(close!=null){log(new CanEvent{Time=time(),Kind=Lang.T("Закрытие","Closing"),Info=close.Message});if(fault==null||fault is OperationCanceledException)throw new IOException(Lang.T("Проверьте закрытие каналов. ","Check that the channels have closed. ")+close.Message,close);}}}
}
/// <summary>
/// Runs a bridge through a local HTTP service: the lease returned by "acquire" authorizes every
/// "call" RPC until "release".
/// </summary>
internal sealed class CanOperatorSession {
 /// <summary>
 /// Online is read on every pump check, so clearing it stops a running session at its next step.
 /// </summary>
 private readonly string root,auth;internal volatile bool Online=true;private string lease;
 internal CanOperatorSession(Operator op){root=op.Loopback;auth=op.HomeKey;}
 /// <summary>
 /// Web errors become IOException carrying the HTTP status when one is known; 409 on acquire means
 /// the adapter is held elsewhere. The error response is closed before throwing, and other
 /// exception types pass through unchanged.
 /// </summary>
 private byte[] Post(string path,string bearer,byte[] request){bool cached,fresh;try{return Http.Request(root,"/local/can/"+path,bearer,request,-1,out cached,out fresh,uint.MaxValue,0,CancellationToken.None,21000,false);}catch(WebException ex){HttpWebResponse response=ex.Response as HttpWebResponse;int code=response==null?0:(int)response.StatusCode;if(response!=null)response.Close();if(path=="acquire"&&code==409)throw new IOException(Lang.T("Адаптер занят. Освободите его в других программах.","Adapter in use. Close other applications using it."));throw new IOException(Lang.T("Сеанс CAN Bridge недоступен","CAN Bridge session unavailable")+(code>0?" (HTTP "+code+")":"")+Lang.T(". Проверьте соединение и создайте новый сеанс.",". Check the connection and create a new session."));}}
 private byte[] Rpc(byte[] request){return Post("call",lease,request);}
 /// <summary>
 /// The Stopwatch timestamps log entries. After the pump stops, release is posted in finally. A
 /// failed release is logged, and it is thrown only if the run had no other error or was cancelled;
 /// the lease is cleared in every case.
 /// </summary>
 internal void Run(string library,CanRoute route,Action<CanEvent> log,CancellationToken cancel){Stopwatch clock=Stopwatch.StartNew();cancel.ThrowIfCancellationRequested();if(!Online)throw new IOException(Lang.T("Подключите клиента.","Connect the client."));
  // The lease must be exactly 64 lowercase hex characters; anything else aborts before any port is
  // opened.
  lease=Encoding.ASCII.GetString(Post("acquire",auth,new byte[0]));if(!Regex.IsMatch(lease,"\\A[0-9a-f]{64}\\z"))throw new InvalidDataException(Lang.T("Не получено подтверждение доступа к каналу.","Channel access was not confirmed."));
  // The tablet side uses the local native adapter and the client side tunnels through Rpc. The
  // done predicate never returns true, so the session ends only by cancellation, Online going
  // false or an error. The pump disposes both ports itself, so the second Dispose from the using
  // block does nothing.
  Exception fault=null;try{using(CanBridgePort local=new CanBridgePort(library,route,false),remote=new CanBridgePort(Rpc,route))new CanPump(local,remote,route,()=>clock.ElapsedMilliseconds,log,cancel,()=>Online).Run(()=>false);}
  catch(Exception ex){fault=ex;throw;}finally{try{Post("release",lease,new byte[0]);}catch(Exception ex){log(new CanEvent{Time=clock.ElapsedMilliseconds,Kind=Lang.T("Сеанс","Session"),Info=Lang.T("Освобождение не подтверждено. Создайте новый сеанс.","Release was not confirmed. Create a new session.")});if(fault==null||fault is OperationCanceledException)throw new IOException(Lang.T("Закройте сеанс перед следующим запуском.","Close the session before starting again."),ex);}finally{lease=null;}}}
}
/// <summary>
/// Runs a real CanPump against two in-memory ports and a virtual clock, generating the expected
/// requests and replies and checking every frame in both directions.
/// </summary>
internal sealed class CanBench {
 /// <summary>
 /// Holds one row per profile, in the same order as Profiles, of per-exchange round-trip delays in
 /// ms, used cyclically. The row length also sets how many exchanges run, with a minimum of 10.
 /// </summary>
 private static readonly int[][] Times=new int[][]{new[]{0},
  new[]{180,75,15,150,65,55,43,8,18,38,212,5,33,6,40,127,32,69,16,123,88,7,57,8,119,62,289,10,48,15,55,34,179,53,71,95,61,101,63,19,16},
  new[]{166,161,161,183,181,181,179,172,168,170,178,182,183,163,176,175,187,189,191,170,181,183,194,183,168,173,172,169,176,178,167,181,178,178,177,162,176,172,181,175},
  new[]{22,53,410,85,950,78,100,61,310,55},new[]{60},new[]{60},new[]{60}};
 /// <summary>
 /// now is the virtual clock in ms. awaiting is true from issuing a request until its final reply
 /// is delivered, and pending queues one interim reply ahead of that reply.
 /// </summary>
 private readonly CanRoute route;private readonly Action<CanEvent> log;private readonly CancellationToken cancel;private readonly bool realtime;private readonly int profile;private long now,started;private int delay;private bool link=true,awaiting,pending;private byte[] expectedRequest,expectedReply;
 private readonly Port local=new Port(),remote=new Port();
 /// <summary>
 /// Exchanges counts final replies delivered to the tablet; Writes counts requests that reached the
 /// client.
 /// </summary>
 internal int Exchanges,Writes;
 /// <summary>
 /// Frames counts simulated CAN frames for requests and replies. FlowControls counts multi-frame
 /// messages, each of which would need one flow-control frame; no such frame is actually produced.
 /// </summary>
 internal int Frames,FlowControls,MaxLatency;internal long SumLatency;internal long Elapsed{get{return now;}}internal bool Closed{get{return !local.IsOpen&&!remote.IsOpen;}}
 internal static string[] Profiles{get{return new string[]{Lang.T("Без задержки сети","No network delay"),Lang.T("Wi-Fi + VPN · прямой","Wi-Fi + VPN · direct"),"Wi-Fi + VPN · VPS",Lang.T("Скачки до 950 мс","Spikes up to 950 ms"),Lang.T("Потеря связи","Connection loss"),Lang.T("Нет ответа","No response"),Lang.T("Ошибка порядка ISO-TP","ISO-TP sequence error")};}}
 /// <summary>
 /// Rejects profiles outside the table and the sequence-error profile without ISO-TP. The wiring
 /// maps pump calls onto the bench: tablet reads get new requests, client writes are checked,
 /// client reads get replies, and tablet writes complete the exchange.
 /// </summary>
 internal CanBench(CanRoute config,int scenario,bool pace,Action<CanEvent> sink,CancellationToken stop){route=config;profile=scenario;realtime=pace;log=sink;cancel=stop;if(profile<0||profile>=Times.Length||(!route.IsoTp&&profile==6))throw new ArgumentException(Lang.T("Для проверки порядка нужен режим ISO-TP.","Select ISO-TP mode to test the frame sequence."));local.Receive=NextRequest;remote.Send=AtClient;remote.Receive=NextReply;local.Send=AtTablet;}
 /// <summary>
 /// Always advances the virtual clock by the full amount; real sleeping happens only in paced mode
 /// and ends early on cancellation.
 /// </summary>
 private void Wait(int ms){if(realtime&&ms>0)cancel.WaitHandle.WaitOne(ms);cancel.ThrowIfCancellationRequested();now+=ms;}
 private void Note(string label,string text){log(new CanEvent{Time=now,Kind=label,Info=text});}
 /// <summary>
 /// Null input, a length mismatch or the index of the first differing byte all raise
 /// InvalidDataException.
 /// </summary>
 private static void Same(byte[] actual,byte[] expected){if(actual==null||expected==null||actual.Length!=expected.Length)throw new InvalidDataException(Lang.T("Изменилась длина данных.","The data length changed."));for(int i=0;i<actual.Length;i++)if(actual[i]!=expected[i])throw new InvalidDataException(Lang.T("Искажение в байте ","Data mismatch at byte ")+i+".");}
 /// <summary>
 /// Splits a PDU into 8-byte ISO-TP frames and immediately reassembles them, so any layout error
 /// surfaces here. Example: 20 bytes give a first frame 10 14 with 6 data bytes, then consecutive
 /// frames 21 and 22 with 7 bytes each, 3 frames in all.
 /// </summary>
 internal static byte[] Segment(byte[] pdu,bool damage,out int frames){if(pdu.Length==0||pdu.Length>4095)throw new InvalidDataException(Lang.T("Длина ISO-TP.","Invalid ISO-TP length."));var list=new System.Collections.Generic.List<byte[]>();byte[] first=new byte[8];list.Add(first);
  // Sequence nibbles wrap after 15, so the 18 consecutive frames of a 132-byte PDU run 21 to 2F,
  // then 20 to 22. damage clears bit 0 of the first consecutive frame, turning 21 into 20.
  if(pdu.Length<=7){first[0]=(byte)pdu.Length;Buffer.BlockCopy(pdu,0,first,1,pdu.Length);}else{first[0]=(byte)(0x10|(pdu.Length>>8));first[1]=(byte)pdu.Length;Buffer.BlockCopy(pdu,0,first,2,6);int offset=6,sequence=1;while(offset<pdu.Length){byte[] f=new byte[8];f[0]=(byte)(0x20|(sequence&0x0F));if(damage&&sequence==1)f[0]^=0x01;Buffer.BlockCopy(pdu,offset,f,1,Math.Min(7,pdu.Length-offset));list.Add(f);offset+=7;sequence++;}}
  frames=list.Count;bool multiple=(first[0]>>4)==1;int declared=multiple?((first[0]&0x0F)<<8)|first[1]:first[0]&0x0F;byte[] result=new byte[declared];int copied=multiple?6:declared;Buffer.BlockCopy(first,multiple?2:1,result,0,copied);
  // Each consecutive frame must carry 0x20 plus its index modulo 16; the last frame contributes
  // only the bytes still owed and ignores its padding.
  for(int i=1;i<list.Count;i++){if(list[i][0]!=(0x20|(i&0x0F)))throw new InvalidDataException(Lang.T("Нарушена последовательность ISO-TP. Ответ отброшен.","ISO-TP frames arrived out of sequence. Response discarded."));int len=Math.Min(7,declared-copied);Buffer.BlockCopy(list[i],1,result,copied,len);copied+=len;}
  if(copied!=declared)throw new InvalidDataException(Lang.T("Неполный ответ ISO-TP.","Incomplete ISO-TP response."));return result;}
 /// <summary>
 /// Raw mode counts one frame and returns a copy; ISO-TP mode round-trips the data through Segment
 /// and confirms it is unchanged.
 /// </summary>
 private byte[] Bus(byte[] pdu,bool damage=false){if(!route.IsoTp){Frames++;return(byte[])pdu.Clone();}int count;byte[] segmented=Segment(pdu,damage,out count);Frames+=count;if(count>1)FlowControls++;Same(segmented,pdu);return segmented;}
 /// <summary>
 /// While a request is outstanding, the tablet side stays silent for the read timeout. Otherwise
 /// the next delay comes from the profile row, cycling by exchange number. In ISO-TP mode every
 /// fifth exchange (numbers 4, 9, …) gets an interim pending reply first.
 /// </summary>
 private byte[] NextRequest(int timeout){if(awaiting){Wait(timeout);return null;}int index=Exchanges%Times[profile].Length;delay=Times[profile][index];started=now;awaiting=true;pending=route.IsoTp&&Exchanges%5==4;
  // ISO-TP requests rotate their last byte over three values, and replies cycle over five sizes
  // filled with letters offset by the exchange number, so consecutive replies differ.
  if(route.IsoTp){expectedRequest=new byte[]{0x22,0xF1,(byte)(0x90+(Exchanges%3))};int size=new[]{20,5,132,27,64}[Exchanges%5];expectedReply=new byte[size];expectedReply[0]=0x62;expectedReply[1]=0xF1;expectedReply[2]=expectedRequest[2];for(int i=3;i<size;i++)expectedReply[i]=(byte)(0x41+((i+Exchanges)%26));}
  else{expectedRequest=new byte[]{0x03,0x22,0xF1,0x91,0,0,0,0};expectedReply=new byte[]{0x05,0x62,0xF1,0x91,0x41,0,0,0};expectedReply[5]=(byte)Exchanges;}
  return Bus(expectedRequest,false);}
 /// <summary>
 /// Half the delay elapses on the way to the client. In the connection-loss profile the third
 /// request is delivered and then link goes false, so the pump's next check aborts with
 /// IOException.
 /// </summary>
 private void AtClient(byte[] packet){Same(Bus(packet,false),expectedRequest);Writes++;Wait(delay/2);if(profile==4&&Exchanges==2){link=false;Note(Lang.T("Обрыв","Disconnected"),Lang.T("Клиент принял запрос. Подтверждение потеряно.","The client received the request. The acknowledgement was lost."));}}
 /// <summary>
 /// In the no-response profile the third exchange never gets an answer. ISO-TP runs into the pump's
 /// 5 s deadline, while raw mode, which has no deadline in the pump, is stopped here once 5 s of
 /// virtual time have passed.
 /// </summary>
 private byte[] NextReply(int timeout){if(!awaiting)throw new InvalidDataException(Lang.T("Лишний запрос чтения.","Unexpected read request."));if(profile==5&&Exchanges==2){Wait(timeout);if(!route.IsoTp&&now-started>=5000)throw new TimeoutException(Lang.T("Симулятор не получил ответ за 5 с. Повторов нет.","The simulator received no response within 5 s. No retries."));return null;}
  // The remaining half of the delay plus 12 ms covers the return trip: a 75 ms delay waits 37 ms,
  // then 50 ms, 87 ms in total. The sequence-error profile damages the third reply, so Segment
  // throws.
  Wait(delay-delay/2+12);if(pending){pending=false;return Bus(new byte[]{0x7F,0x22,0x78},false);}return Bus(expectedReply,profile==6&&Exchanges==2);
 }
 /// <summary>
 /// Interim replies do not complete the exchange. The final reply is compared with the expected
 /// one, and latency runs from issuing the request to delivering the reply on the virtual clock.
 /// </summary>
 private void AtTablet(byte[] bytes){byte[] answer=Bus(bytes,false);if(route.IsoTp&&answer.Length==3&&answer[0]==0x7F&&answer[2]==0x78){Note(Lang.T("Ожидание","Pending"),Lang.T("Промежуточный ответ передан планшету.","Interim response sent to the tablet."));return;}Same(answer,expectedReply);int latency=(int)(now-started);SumLatency+=latency;MaxLatency=Math.Max(MaxLatency,latency);Exchanges++;awaiting=false;}
 /// <summary>
 /// The pump stops once total exchanges are complete. Afterwards the counts must match exactly,
 /// nothing may be outstanding, and the pump must have closed both ports.
 /// </summary>
 internal void Run(){CanPump pump=new CanPump(local,remote,route,()=>now,log,cancel,()=>link);int total=Math.Max(10,Times[profile].Length);Note(Lang.T("Модель","Simulation"),Lang.T("RTT по профилю + 12 мс на ответ. Измерений адаптера нет.","Simulated RTT plus 12 ms per response. No adapter measurements."));pump.Run(()=>Exchanges>=total);if(Writes!=total||Exchanges!=total||awaiting||!Closed)throw new InvalidDataException(Lang.T("Неполный проход.","Test run incomplete."));Note(Lang.T("Проверено","Verified"),Exchanges+Lang.T(" ответов совпали побайтно. Кадров данных на двух шинах: "," responses matched byte for byte. Data frames on both buses: ")+Frames+".");}
 /// <summary>
 /// Forwards reads and writes to the bench callbacks, and throws IOException when used while
 /// closed.
 /// </summary>
 private sealed class Port:ICanPort,IDisposable {internal Func<int,byte[]> Receive;internal Action<byte[]> Send;internal bool IsOpen;public void Open(){IsOpen=true;}public void Dispose(){IsOpen=false;}public byte[] Read(int timeout){if(!IsOpen)throw new IOException();return Receive(timeout);}public void Write(byte[] data){if(!IsOpen)throw new IOException();Send(data);}}
}
/// <summary>
/// Implements ICanPort over J2534 pass-through commands, sent either to a native driver or through
/// an RPC delegate; each instance opens once and cannot be reopened.
/// </summary>
internal sealed class CanBridgePort : ICanPort, IDisposable {
 internal CanBridgePort(Func<byte[],byte[]> rpc,CanRoute route):this(rpc,route,true){}
 /// <summary>
 /// Bench-side port: it requires a library path and no RPC delegate, and the driver is loaded in
 /// Open.
 /// </summary>
 internal CanBridgePort(string library,CanRoute route,bool remote):this((Func<byte[],byte[]>)null,route,remote){if(remote||string.IsNullOrEmpty(library))throw new ArgumentException(Lang.T("Выберите физический адаптер стенда.","Select a physical bench adapter."));this.library=library;}
 internal CanBridgePort(Func<byte[],byte[]> rpc,CanRoute route,bool remote){this.remote=remote;exchange=rpc;if(remote&&rpc==null)throw new ArgumentNullException("rpc");uint max=route.Extended?0x1FFFFFFFu:0x7FFu;
  if(route.RequestId>max||route.ResponseId>max||route.ResponseId==route.RequestId)throw new ArgumentException(Lang.T("Нужны два разных CAN ID выбранной разрядности.","Enter two different CAN IDs of the selected bit width."));
  // Protocol 6 selects ISO-TP and 5 selects raw CAN; 0x100 marks 29-bit IDs, and 0x40 is added to
  // the transmit flags only for ISO-TP. The client-side port receives on the response ID and sends
  // on the request ID, and the bench side does the reverse.
  protocol=(uint)(route.IsoTp?6:5);flags=(uint)(route.Extended?0x100:0);txFlags=flags|(uint)(route.IsoTp?0x40:0);receiveId=remote?route.ResponseId:route.RequestId;sendId=remote?route.RequestId:route.ResponseId;}
 /// <summary>
 /// Msg is the byte size of one message record inside a command. The opened, connected and filtered
 /// flags record which setup steps Dispose must undo.
 /// </summary>
 private const int Msg=4152;private readonly uint protocol,flags,txFlags,receiveId,sendId;private readonly string library;private readonly bool remote;private Func<byte[],byte[]> exchange;private Driver native;private uint device,channel,filter;private bool opened,connected,filtered,disposed;
 private static void Put(byte[] bytes,int offset,uint value){Buffer.BlockCopy(BitConverter.GetBytes(value),0,bytes,offset,4);}
 /// <summary>
 /// A command is a 24-byte header (operation, target handle, three arguments) followed by
 /// zero-filled space for the given number of message records.
 /// </summary>
 private static byte[] Command(uint op,uint id,uint a=0,uint b=0,uint c=0,int messages=0){byte[] request=new byte[24+Msg*messages];Put(request,0,op);Put(request,4,id);Put(request,8,a);Put(request,12,b);Put(request,16,c);return request;}
 /// <summary>
 /// Fills one record: protocol at 0, transmit flags at 8, data size counting the 4 ID bytes at 16,
 /// the ID big-endian at 24 and the payload at 28. ID 0x123 with 3 payload bytes writes size 7 and
 /// 00 00 01 23.
 /// </summary>
 private void Message(byte[] request,int index,uint id,byte[] payload){int offset=24+Msg*index;Put(request,offset,protocol);Put(request,offset+8,txFlags);Put(request,offset+16,(uint)(4+(payload==null?0:payload.Length)));for(int i=0;i<4;i++)request[offset+24+i]=(byte)(id>>(24-8*i));if(payload!=null)Buffer.BlockCopy(payload,0,request,offset+28,payload.Length);}
 private string Prefix{get{return remote?Lang.T("Адаптер клиента","Client adapter"):Lang.T("Адаптер стенда","Bench adapter");}}
 /// <summary>
 /// The reply holds an error code, a handle or count, a payload size and a side-data size, then the
 /// side data and the payload, and its total length must match exactly. Only reads (operation 5)
 /// may carry a payload. For reads, error 9, or error 16 with no messages, counts as an empty read
 /// rather than a failure.
 /// </summary>
 private byte[] Call(byte[] request,string operation){byte[] reply=exchange(request);if(reply==null||reply.Length<16)throw BadReply(operation);int error=BitConverter.ToInt32(reply,0);uint code=BitConverter.ToUInt32(reply,4),size=BitConverter.ToUInt32(reply,8),sidecar=BitConverter.ToUInt32(reply,12);bool read=request[0]==5;bool valid=sidecar<=79u&&size<=Msg&&reply.Length==16+sidecar+size&&(read||size==0);if(!valid)throw BadReply(operation);if(error!=0&&(!read||(error!=9&&(error!=16||code!=0))))throw new IOException(Prefix+" · "+operation+Lang.T(" · код J2534 "," · J2534 code ")+error+".");
  // A read returns at most one record, and the payload must be exactly that many records.
  if(read){if(code>1u||size!=code*Msg)throw BadReply(operation);}return reply;}
 private InvalidDataException BadReply(string operation){return new InvalidDataException(Prefix+Lang.T(" · неверный ответ "," · invalid response to ")+operation+".");}
 /// <summary>
 /// Returns the second reply word: a new device, channel or filter handle, or for writes the number
 /// of messages sent.
 /// </summary>
 private uint Handle(byte[] request,string op){return BitConverter.ToUInt32(Call(request,op),4);}
 public void Open(){if(disposed||opened)throw new InvalidOperationException(Lang.T("Порт уже использован.","This port has already been used."));
  // Without an RPC delegate, the library must be one of the registered 32-bit adapters and the
  // process must be 32-bit.
  try{if(exchange==null){bool found=false;foreach(Adapter a in Adapter.Find())if(a.View==RegistryView.Registry32&&string.Equals(a.Library,library,StringComparison.OrdinalIgnoreCase)){found=true;break;}if(!found||Environment.Is64BitProcess)throw new InvalidOperationException(Lang.T("Выберите зарегистрированный 32-битный адаптер J2534 стенда.","Select a registered 32-bit J2534 bench adapter."));native=new Driver(library);exchange=request=>native.Execute(request,"can-bridge");}
   // Each flag is set right after its step succeeds, so Dispose after a later failure undoes
   // exactly the completed steps; 500000 is passed as the connect rate.
   device=Handle(Command(1,0,0,0,0,0),"Open");opened=true;channel=Handle(Command(3,device,protocol,flags,500000,0),"Connect");connected=true;
   // ISO-TP uses filter type 3 with mask, pattern and flow-control ID records; raw CAN uses type 1
   // with mask and pattern. The all-ones mask admits only the receive ID, and clearing the receive
   // buffer drops frames queued before the filter.
   bool iso=protocol==6;byte[] start=Command(9,channel,iso?3u:1u,iso?1u:0u,0,iso?3:2);Message(start,0,0xFFFFFFFFu,null);Message(start,1,receiveId,null);if(iso)Message(start,2,sendId,null);filter=Handle(start,"StartMsgFilter");filtered=true;Call(Command(12,channel,8,0,0,0),"ClearRxBuffer");
  }catch{try{Dispose();}catch{}throw;}}
 /// <summary>
 /// The port is usable only after the filter has started and before Dispose.
 /// </summary>
 private void EnsureOpen(){if(disposed||!filtered)throw new InvalidOperationException(Lang.T("Порт CAN закрыт.","The CAN port is closed."));}
 /// <summary>
 /// Returns null when no message arrived, when the record has status bit 0x01, 0x02 or 0x08, or
 /// when its protocol or ID width differs; any other status bit except 0x100 is an error.
 /// </summary>
 public byte[] Read(int timeoutMs){EnsureOpen();if(timeoutMs<0||timeoutMs>8000)throw new ArgumentOutOfRangeException("timeoutMs");byte[] reply=Call(Command(5,channel,1,(uint)timeoutMs,0,0),"ReadMsgs");if(BitConverter.ToUInt32(reply,4)==0)return null;int offset=16+BitConverter.ToInt32(reply,12);uint rx=BitConverter.ToUInt32(reply,offset+4);if((rx&0x0Bu)!=0)return null;if(BitConverter.ToUInt32(reply,offset)!=protocol||(rx&0x100)!=flags)return null;if((rx&0xFFFFFEFFu)!=0)throw BadReply("RxStatus 0x"+rx.ToString("X"));
  // The data size includes the 4 ID bytes: 5 to 4099 for ISO-TP (1 to 4095 payload bytes) and 4 to
  // 12 for raw CAN (0 to 8).
  uint size=BitConverter.ToUInt32(reply,offset+16);if((protocol==6&&(size<5||size>4099))||(protocol==5&&(size<4||size>12)))throw BadReply("DataSize");uint extra=BitConverter.ToUInt32(reply,offset+20);if(extra!=0&&extra!=size)throw BadReply("ExtraDataIndex");
  // Frames for other IDs come back as null, which the pump treats as no traffic.
  uint id=0;for(int i=0;i<4;i++)id=(id<<8)|reply[offset+24+i];if(id!=receiveId)return null;byte[] data=new byte[size-4];Buffer.BlockCopy(reply,offset+28,data,0,data.Length);return data;}
 /// <summary>
 /// The write timeout is 5000 ms for ISO-TP and 1000 ms for raw frames; any confirmed count other
 /// than 1 raises IOException, and the message is not resent.
 /// </summary>
 public void Write(byte[] data){EnsureOpen();if(data==null||(protocol==6?data.Length<1||data.Length>4095:data.Length>8))throw new ArgumentException(Lang.T("Длина сообщения не соответствует режиму CAN.","Message length does not match the selected CAN mode."));byte[] request=Command(6,channel,1,(uint)(protocol==6?5000:1000),0,1);Message(request,0,sendId,data);if(Handle(request,"WriteMsgs")!=1)throw new IOException(Prefix+Lang.T(" · передача не подтверждена. Повтора не будет."," · transmission not confirmed. No retry will be attempted."));}
 /// <summary>
 /// Undoes setup in reverse order, attempts every step even after one fails, and rethrows only the
 /// first error; a second call does nothing.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;Exception fault=null;if(filtered){try{Call(Command(10,channel,filter,0,0,0),"StopMsgFilter");}catch(Exception ex){fault=ex;}}if(connected){try{Call(Command(4,channel,0,0,0,0),"Disconnect");}catch(Exception ex){if(fault==null)fault=ex;}}if(opened){try{Call(Command(2,device,0,0,0,0),"Close");}catch(Exception ex){if(fault==null)fault=ex;}}if(native!=null)native.Dispose();if(fault!=null)throw new IOException(Prefix+Lang.T(" · ошибка закрытия. "," · error while closing. ")+fault.Message,fault);}
}
