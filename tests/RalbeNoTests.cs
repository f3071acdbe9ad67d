using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RalbeNo;
using Xunit;

// The registrar stand-in that scripts/test.sh started (stubs/Registrar, agent ralbe / ralbe-pass).
public static class Registrar
{
    public static APIPost NewApi(string sLinkPass = "ralbe-pass")
    {
        APIPost oAPI = new APIPost();
        oAPI.setAgent("ralbe", sLinkPass);
        oAPI.m_sServerUrl = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("REGISTRAR_PORT") ?? "18097") + "/";
        return oAPI;
    }
}

// The registrar client as RalbeNo/example uses it, against the stand-in.
public class RalbeNoApiTests
{
    [Fact]
    public void CheckTellsFreeDomainFromTakenOne()
    {
        APIPost oAPI = Registrar.NewApi();
        oAPI.setDomain("ralbe-free-check.com");
        Assert.True(oAPI.postCheck());
        Assert.Equal("0000", oAPI.getCode());

        // example.com is registered when the stand-in starts.
        oAPI.setDomain("example.com");
        Assert.False(oAPI.postCheck());
        Assert.Equal("4901", oAPI.getCode());
        Assert.Equal("example.com", oAPI.getDomain());
    }

    [Fact]
    public void InvalidDomainFailsWith4904BeforeAnythingIsPosted()
    {
        APIPost oAPI = Registrar.NewApi();
        oAPI.setDomain("Bad_Name.com");
        Assert.False(oAPI.postCheck());
        Assert.Equal("4904", oAPI.getCode());
        Assert.Null(oAPI.m_oPost.getContent());
    }

    [Fact]
    public void WrongPasswordIsRefusedByTheRegistrar()
    {
        APIPost oAPI = Registrar.NewApi("not-the-password");
        oAPI.setDomain("ralbe-wrong-pass.com");
        Assert.False(oAPI.postCheck());
        Assert.Equal("5002", oAPI.getCode());
        Assert.Contains("checksum", oAPI.getMessage());
        Assert.NotNull(oAPI.m_oPost.getContent());
    }

    [Fact]
    public void QuantityTextThatIsNoNumberFailsWith4903()
    {
        APIPost oAPI = new APIPost();
        Assert.False(oAPI.setQuantity("five"));
        Assert.Equal("4903", oAPI.getCode());
    }

    [Fact]
    public void DebugLogKeepsEveryPostOfTheDayAndLeavesTheConsoleAlone()
    {
        string prefix = Path.Combine(Path.GetTempPath(), "ralbe-log-" + Guid.NewGuid().ToString("N") + "-");
        TextWriter console = Console.Out;
        try
        {
            APIPost oAPI = Registrar.NewApi();
            oAPI.setSaveDebug(prefix);
            oAPI.setDomain("ralbe-log-one.com");
            Assert.True(oAPI.postCheck());
            oAPI.setDomain("ralbe-log-two.com");
            Assert.True(oAPI.postCheck());
            Console.WriteLine("posted twice");
            // The log file is the prefix plus today's date plus .xml. Both domains must be found
            // in it, so the second post adds to the file instead of replacing the first.
            string log = File.ReadAllText(prefix + DateTime.Now.ToString("yyyy-MM-dd") + ".xml");
            Assert.Contains("ralbe-log-one.com", log);
            Assert.Contains("ralbe-log-two.com", log);
        }
        finally
        {
            Console.SetOut(console);
            File.Delete(prefix + DateTime.Now.ToString("yyyy-MM-dd") + ".xml");
        }
    }

    // The reply comes in two parts, the second after a pause.
    [Fact]
    public void ReplyArrivingInTwoPartsIsReadWhole()
    {
        // Port 0 lets the system pick a free port, and the real port is read back from
        // LocalEndpoint to build the URL.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Thread server = new Thread(() =>
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                NetworkStream s = client.GetStream();
                string request = "";
                byte[] buffer = new byte[4096];
                while (!request.EndsWith("<boot/>")) { request += Encoding.UTF8.GetString(buffer, 0, s.Read(buffer, 0, buffer.Length)); }
                // Content-Length 46 is the 39 bytes of the declaration line with its newline plus
                // the 7 bytes of <boot/> sent after the pause, so the client has to wait for the
                // second write to get the whole body.
                byte[] head = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 46\r\nConnection: close\r\n\r\n<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
                s.Write(head, 0, head.Length);
                Thread.Sleep(500);
                s.Write(Encoding.UTF8.GetBytes("<boot/>"), 0, 7);
            }
        });
        server.Start();
        PostHttp oPost = new PostHttp();
        oPost.addFields("<boot/>");
        Assert.True(oPost.postPage("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/"));
        server.Join();
        listener.Stop();
        // Each line of the expected text ends in CRLF, although the server sent a bare newline, so
        // getContent gives the reply rebuilt line by line.
        Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<boot/>\r\n", oPost.getContent());
    }
}

public class RalbeNoFunctionTests
{
    [Fact]
    public void CheckDomainTakesLowercaseNamesWithTwoCharactersBeforeTheDot()
    {
        Assert.True(Function.checkDomain("ab.cn"));
        Assert.True(Function.checkDomain("mail-01.example.com"));
        // ab.cn passes and a.cn fails, so at least two characters are needed before the dot, and
        // uppercase letters and underscores are refused.
        Assert.False(Function.checkDomain("a.cn"));
        Assert.False(Function.checkDomain("AB.cn"));
        Assert.False(Function.checkDomain("example"));
        Assert.False(Function.checkDomain("bad_name.com"));
    }

    [Fact]
    public void CheckEmailTakesAddressesWithUserAndDomain()
    {
        Assert.True(Function.checkEmail("li.ming@ralbe.example.com"));
        Assert.True(Function.checkEmail("ops-1@[10.0.0.1]"));
        Assert.False(Function.checkEmail("li.ming@"));
        Assert.False(Function.checkEmail("li.ming.example.com"));
        Assert.False(Function.checkEmail("li ming@example.com"));
    }

    [Fact]
    public void CheckEnglishTakesEnglishPunctuationWithThePipe()
    {
        Assert.True(Function.checkEnglish("Unit 5 | 18 Lake Road, (East)"));
    }
}

// xAPI.SearchDomain (J29) through the script API page of the site that scripts/test.sh started. It posts to
// http://api.domainhost.example/domain: the test command points that name at 127.0.0.1 (hosts file), where the
// registrar stand-in listens on port 80 as well.
[Collection("site")]
public class XApiDomainCheckTests
{
    [Fact]
    public void ScriptApiPageShowsFreeAndTakenDomain()
    {
        Browser oBrowser = new Browser();
        Assert.Equal("{\"domain\":\"example.com\",\"status\":\"registered\"}", oBrowser.Get("/jsapi.aspx?action=domain&domain=example.com"));
        Assert.Equal("{\"domain\":\"ralbe-page-free.com\",\"status\":\"available\"}", oBrowser.Get("/jsapi.aspx?action=domain&domain=ralbe-page-free.com"));
    }
}
