/*
 * Tests requests to network devices. The first test runs the whole service against a printer at a
 * loopback address, sends GET, multi-GET, POST, PUT and DELETE through the Remoting proxy, and
 * then checks the answer once the printer is gone. The second talks to the device directly,
 * against a raw TCP listener that closes the connection after every reply.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Com.HP.App.HPDevice;
using CyvoNex;
using ServiceCommunicationObjects;
using Xunit;

namespace CyvoNexTests
{
  /// <summary>
  /// LEDM requests that clients send to a network device.
  /// </summary>
  public class RequestTests : Machine
  {
    [Fact]
    public void ClientRequestsReachTheDeviceAndAnUnreachableOneAnswers904()
    {
      Printer printer = StartPrinter("127.0.0.12", "001A4B000012");
      // The port name is also the Remoting URI that Remote uses.
      InstallPrinter("Office", "IP_127.0.0.12", "127.0.0.12", "00:1A:4B:00:00:12");
      global::CyvoNex.CyvoNex service = new global::CyvoNex.CyvoNex();
      Control(service, "OnStart");
      try
      {
        HPDevice office = Remote("IP_127.0.0.12");
        Assert.True(Until(() => office.IsDeviceConnected));
        Assert.Equal("<ProductConfigDyn>127.0.0.12</ProductConfigDyn>", Text(office.GetRequest(Request("/DevMgmt/ProductConfigDyn.xml"))));
        ArrayList answers = office.MultipleGetRequest(new ArrayList { Request("/DevMgmt/ProductConfigDyn.xml"), Request("/DevMgmt/Missing.xml") });
        // One response per request, in the order the requests were sent.
        Assert.Equal("OK NotFound", string.Join(" ", answers.Cast<DeviceResponse>().Select(a => a.ResponseCode)));

        DeviceResponse posted = office.PostRequest(Request("/Jobs", "<Job/>"));
        // The Location from the POST is a path under the printer's folder. Trimming the leading
        // slash keeps Path.Combine from treating it as rooted.
        string job = Path.Combine(printer.Folder, posted.Location.TrimStart('/'));
        Assert.Equal(HttpStatusCode.Created, posted.ResponseCode);
        Assert.Equal("<Job/>", File.ReadAllText(job));
        Assert.Equal(HttpStatusCode.OK, office.PutRequest(Request(posted.Location, "<Job>2</Job>")).ResponseCode);
        Assert.Equal("<Job>2</Job>", File.ReadAllText(job));
        Assert.Equal(HttpStatusCode.OK, office.DeleteRequest(Request(posted.Location)).ResponseCode);
        Assert.False(File.Exists(job));

        printer.Dispose();
        // With the printer disposed, the request still returns a response, with code 904, and the
        // device then reports itself disconnected.
        Assert.Equal(904, (int)office.GetRequest(Request("/DevMgmt/ProductConfigDyn.xml")).ResponseCode);
        Assert.False(office.IsDeviceConnected);
      }
      finally
      {
        Control(service, "OnStop");
      }
    }

    [Fact]
    public void MultipleGetRequestReopensWhenTheDeviceClosesTheConnection()
    {
      TcpListener closing = new TcpListener(IPAddress.Parse("127.0.0.13"), 80);
      closing.Start();
      Thread answering = new Thread(() =>
      {
        // Serves exactly two connections, one for each request in the multi-GET.
        for (int i = 0; i < 2; i++)
        {
          using (TcpClient client = closing.AcceptTcpClient())
          {
            StreamReader request = new StreamReader(client.GetStream());
            // Reads the request headers up to the blank line, which ReadLine returns as an empty
            // string.
            while (request.ReadLine() != string.Empty)
            {
            }
            // Connection: close with a one-byte body holding i, so the first reply is "0" and the
            // second "1". The device must open a new connection for the second request.
            byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Length: 1\r\n\r\n" + i);
            client.GetStream().Write(answer, 0, answer.Length);
          }
        }
      });
      answering.Start();
      // A null MAC, with the address taken from the enumerated list.
      HPLEDMDevice device = new HPLEDMDevice(Enumerated("IP_127.0.0.13", null, "127.0.0.13"), null, null);

      ArrayList answers = device.MultipleGetRequest(new ArrayList { Request("/a"), Request("/b") });

      Assert.Equal(new[] { "0", "1" }, answers.Cast<DeviceResponse>().Select(Text));
      answering.Join();
      closing.Stop();
    }
  }
}
