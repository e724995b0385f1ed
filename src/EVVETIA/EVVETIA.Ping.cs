/*
 * Sends ICMP echo requests to one host and prints one line per attempt with the round-trip time or
 * the status, until the requested count is reached or Esc is pressed. StartUp reads the host and
 * an optional count, which defaults to four; zero means run until Esc.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace EVVETIA
{
public class ping:ICommand
{
const int MaxLoop=999999999;

string ArgHost;
int NumLoop;

public int CmdExe()
{
StartUp();

Keyb.Flush();

// Exit code 1 means no request in the run succeeded.
if(!Ping())return 1;

return 0;
}

bool Ping()
{
IPEndPoint IPEP=Teltavan.SockExt.GetHostIpEndPoint(ArgHost,1);

bool Result=false;

using(Ping P=new Ping())
	{
	PingOptions Options=new PingOptions(128,true);

	PingReply Reply=null;

	int Timeout=5000;

	int DLen=32;
	// The 32-byte payload holds the values 0..31.
	byte[] Data=new byte[DLen];
	for(int i=0;i<DLen;i++)
		{
		Data[i]=(byte)i;
		}

	int Cnt=0;
	bool Esc=false;

	while(!Esc)
		{
		Cnt++;
		// The counter wraps to 0 past MaxLoop so the nine-digit display width holds. NumLoop is
		// capped at MaxLoop, so the stop test still fires before any wrap.
		if(Cnt>MaxLoop)Cnt=0;

		Console.Write("{0,9:D}: {1} ",Cnt,IPEP.Address);

		// Send a ping to the host.  
		Reply=P.Send(IPEP.Address,Timeout,Data,Options);

		// Finished?
		if(Reply.Status==IPStatus.Success)
			{
			Console.WriteLine("{0,4:D} ms{1}",Reply.RoundtripTime,Reply.Options==null?"":" TTL="+Reply.Options.Ttl); // No options for IPv6.
			Result=true;
			}
		else
			{
			Console.WriteLine(Reply.Status);
			}

		// A NumLoop of 0 never meets this test, so only Esc ends the loop.
		if(NumLoop>0 && Cnt>=NumLoop)Esc=true;
		if(Keyb.FlushIsEsc())Esc=true;
		}
	}//using(...)

return Result;
}

void StartUp()
{
int i=0;
int State=0;

NumLoop=4;

string a;
int alen;

while((a=EVVETIA.Args.GetNext())!=null)
	{
	i++;
	alen=a.Length;
	if(alen<=0 || a[0]=='/')goto Err;

	if(State==0)
		{
		ArgHost=a;
		State++;
		continue;
		}

	if(State==1)
		{
		if(!Format.Int32TryParseArgOptHex(a,out NumLoop))goto Err;
		if(NumLoop<0 || NumLoop>MaxLoop)goto Err;
		State++;
		continue;
		}

	goto Err;
	}

if(State<1)throw new Teltavan.UserException("Missing arguments.");

return;
Err:
throw new Teltavan.UserException("Error in argument #"+i+" \""+a+"\".");
}
}
}
