/*
 * Each server listens on a loopback socket it opens itself and serves clients from background
 * threads. Tests point the code under test at Port or Address and then inspect Mailbox, Received
 * and Refused. The POP3 and SMTP servers share MailServer.Accept, which runs one session per
 * connection over CRLF text lines. The public lists are shared between those session threads and
 * the test, so the sessions lock them while reading or changing them. Disposing a server stops its
 * listener or closes its socket, which ends the accept or receive loop through the exception that
 * follows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// Test helpers: small servers in the test process on 127.0.0.1 that speak the real protocols,
// standing in for a mail provider's POP3 and SMTP servers and for an NTP server.

// POP3 (RFC 1939) with one mailbox; USER/PASS login. Deleted mails leave the mailbox on QUIT.
public class Pop3Server : IDisposable
{
    public readonly int Port;
    public readonly List<string> Mailbox = new List<string>();
    readonly string user, password;
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

    public Pop3Server(string user, string password)
    {
        this.user = user;
        this.password = password;
        listener.Start();
        // Port 0 lets the system choose a free port, which is read back once the listener has
        // started.
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        MailServer.Accept(listener, Session);
    }

    void Session(StreamReader r, StreamWriter w)
    {
        w.WriteLine("+OK POP3 ready");
        // name comes from USER; box is this session's copy of Mailbox, taken at login; deleted
        // holds the numbers that DELE marked in that copy.
        string name = null, line;
        List<string> box = null;
        HashSet<int> deleted = new HashSet<int>();
        while ((line = r.ReadLine()) != null)
        {
            // Splitting into at most two parts keeps any spaces inside the argument, such as a
            // password, and the command is matched case-insensitively.
            string[] p = line.Split(new[] { ' ' }, 2);
            string cmd = p[0].ToUpperInvariant(), arg = p.Length > 1 ? p[1] : "";
            int n;
            // one is true only for a number naming a message of the copy that is not yet deleted.
            // With three messages and number 2 deleted, both RETR 2 and RETR 4 get -ERR.
            bool one = int.TryParse(arg, out n) && box != null && n >= 1 && n <= box.Count && !deleted.Contains(n);
            if (cmd == "QUIT")
            {
                // Only at QUIT do marked messages leave the shared Mailbox, each by removing one
                // string equal to it. A connection that closes without QUIT deletes nothing.
                lock (Mailbox) { foreach (int d in deleted) { Mailbox.Remove(box[d - 1]); } }
                w.WriteLine("+OK bye");
                return;
            }
            if (cmd == "CAPA") { w.WriteLine("+OK\r\nUSER\r\nUIDL\r\n."); }
            else if (cmd == "USER") { name = arg; w.WriteLine("+OK"); }
            else if (cmd == "PASS" && box == null && name == user && arg == password)
            {
                lock (Mailbox) { box = new List<string>(Mailbox); }
                w.WriteLine("+OK mailbox locked");
            }
            else if (cmd == "PASS") { w.WriteLine("-ERR invalid user name or password"); }
            else if (box == null) { w.WriteLine("-ERR log in first"); }
            else if (cmd == "STAT" || (cmd == "LIST" && arg == "") || (cmd == "UIDL" && arg == ""))
            {
                int count = 0, size = 0;
                StringBuilder list = new StringBuilder();
                for (int i = 1; i <= box.Count; i++)
                {
                    if (deleted.Contains(i)) { continue; }
                    count++;
                    size += Encoding.UTF8.GetByteCount(box[i - 1]);
                    // UIDL ids are m plus the hex hash of the message text, so the same text gets
                    // the same id within the process. Sizes are UTF-8 byte counts of the stored
                    // text, not of the stuffed form.
                    list.Append(i + " " + (cmd == "UIDL" ? "m" + box[i - 1].GetHashCode().ToString("x") : Encoding.UTF8.GetByteCount(box[i - 1]).ToString()) + "\r\n");
                }
                w.WriteLine(cmd == "STAT" ? "+OK " + count + " " + size : "+OK\r\n" + list + ".");
            }
            else if (!one) { w.WriteLine("-ERR no such message"); }
            else if (cmd == "LIST") { w.WriteLine("+OK " + n + " " + Encoding.UTF8.GetByteCount(box[n - 1])); }
            else if (cmd == "UIDL") { w.WriteLine("+OK " + n + " m" + box[n - 1].GetHashCode().ToString("x")); }
            else if (cmd == "RETR") { w.WriteLine("+OK\r\n" + MailServer.Stuff(box[n - 1]) + "\r\n."); }
            else if (cmd == "DELE") { deleted.Add(n); w.WriteLine("+OK deleted"); }
            else { w.WriteLine("-ERR unknown command"); }
        }
    }

    public void Dispose() { listener.Stop(); }
}

// SMTP (RFC 5321) without AUTH: keeps each mail as "To: <recipients>" and the data; refuses the
// recipients listed in Refused with 550.
public class SmtpServer : IDisposable
{
    public readonly int Port;
    public readonly List<string> Received = new List<string>();
    public readonly List<string> Refused = new List<string>();
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

    public SmtpServer()
    {
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        MailServer.Accept(listener, Session);
    }

    void Session(StreamReader r, StreamWriter w)
    {
        w.WriteLine("220 localhost ESMTP");
        List<string> to = new List<string>();
        string line;
        while ((line = r.ReadLine()) != null)
        {
            // Commands are told apart by their first four characters, so RCPT TO:<...> and MAIL
            // FROM:<...> match RCPT and MAIL.
            string cmd = line.Length < 4 ? line.ToUpperInvariant() : line.Substring(0, 4).ToUpperInvariant();
            if (cmd == "EHLO") { w.WriteLine("250-localhost\r\n250 8BITMIME"); }
            else if (cmd == "HELO" || cmd == "NOOP") { w.WriteLine("250 OK"); }
            else if (cmd == "MAIL" || cmd == "RSET") { to.Clear(); w.WriteLine("250 OK"); }
            else if (cmd == "RCPT")
            {
                // The address is the text after the first < with trailing > and spaces removed, so
                // RCPT TO:<x> gives x.
                string rcpt = line.Substring(line.IndexOf('<') + 1).TrimEnd('>', ' ');
                // A refused recipient gets 550 and is not added, so a DATA that follows only
                // refused recipients gets 503.
                lock (Refused) { if (Refused.Contains(rcpt)) { w.WriteLine("550 5.1.1 <" + rcpt + ">: mailbox unavailable"); continue; } }
                to.Add(rcpt);
                w.WriteLine("250 OK");
            }
            else if (cmd == "DATA" && to.Count > 0)
            {
                w.WriteLine("354 end with <CRLF>.<CRLF>");
                StringBuilder data = new StringBuilder();
                // Reading stops at a line holding only a dot. A leading dot is removed from every
                // other line, undoing the client's dot-stuffing, and each line is kept with CRLF.
                while ((line = r.ReadLine()) != null && line != ".") { data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n"); }
                // Each accepted mail is stored once, with all its accepted recipients joined by
                // commas in the To line. The recipient list is then cleared for the next mail.
                lock (Received) { Received.Add("To: " + string.Join(",", to) + "\r\n" + data); }
                to.Clear();
                w.WriteLine("250 OK queued");
            }
            else if (cmd == "QUIT") { w.WriteLine("221 bye"); return; }
            else { w.WriteLine("503 bad sequence of commands"); }
        }
    }

    public void Dispose() { listener.Stop(); }
}

// SNTP (RFC 4330) on UDP port 123 of a loopback address of its own; answers with the clock plus Offset.
public class SntpServer : IDisposable
{
    /// <summary>
    /// The third octet is at least 1, so the address is never 127.0.0.x and port 123 is bound apart
    /// from 127.0.0.1.
    /// </summary>
    public readonly string Address = "127.0." + new Random().Next(1, 255) + "." + new Random().Next(2, 255);
    /// <summary>
    /// Offset shifts the reported time, so a test can make this clock differ from the machine's.
    /// </summary>
    public TimeSpan Offset;
    readonly UdpClient udp;

    public SntpServer()
    {
        udp = new UdpClient(new IPEndPoint(IPAddress.Parse(Address), 123));
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] ask = udp.Receive(ref from);
                    // Anything shorter than the 48 bytes of an NTP packet is ignored.
                    if (ask.Length < 48) { continue; }
                    byte[] reply = new byte[48];
                    reply[0] = 0x1C; // no leap warning, version 3, mode 4 (server)
                    reply[1] = 1;    // stratum 1
                    Array.Copy(ask, 40, reply, 24, 8); // originate = the client's transmit time
                    // The count runs in milliseconds since the start of 1900 UTC, the NTP era.
                    // seconds is the whole part, and fraction is the remainder in units of 1/2^32
                    // second, so a remainder of 500 ms gives 2^31.
                    double ms = (DateTime.UtcNow + Offset - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                    ulong seconds = (ulong)(ms / 1000), fraction = (ulong)(ms % 1000 * 4294967296.0 / 1000);
                    for (int i = 0; i < 4; i++)
                    {
                        // Each value is written highest byte first into the reference, receive and
                        // transmit timestamps, so all three hold the same moment.
                        reply[16 + i] = reply[32 + i] = reply[40 + i] = (byte)(seconds >> (24 - 8 * i));
                        reply[20 + i] = reply[36 + i] = reply[44 + i] = (byte)(fraction >> (24 - 8 * i));
                    }
                    udp.Send(reply, reply.Length, from);
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() { udp.Close(); }
}

static class MailServer
{
    // Serves each connection on its own thread with CRLF text lines.
    public static void Accept(TcpListener listener, Action<StreamReader, StreamWriter> session)
    {
        // The accept loop runs on a background thread, so the constructor returns at once and the
        // loop does not keep the test process alive.
        new Thread(() =>
        {
            try
            {
                // Stopping the listener makes AcceptTcpClient throw, which ends this loop quietly.
                while (true)
                {
                    TcpClient c = listener.AcceptTcpClient();
                    // Each client gets its own background thread, so a session waiting for input
                    // does not hold up other connections.
                    new Thread(() =>
                    {
                        try
                        {
                            // A client that drops the connection raises IOException, which ends
                            // only its own session.
                            using (c)
                            using (NetworkStream s = c.GetStream())
                            {
                                // UTF-8 without a byte order mark, CRLF line ends and AutoFlush
                                // make each WriteLine go out at once as one reply; replies with
                                // embedded CRLF form multi-line answers.
                                StreamWriter w = new StreamWriter(s, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
                                session(new StreamReader(s, Encoding.UTF8), w);
                            }
                        }
                        catch (IOException) { }
                    }) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    // Dot-stuffing of a message for RETR: lines that start with "." get another one.
    public static string Stuff(string message)
    {
        // The leading CRLF lets the first line be stuffed too, and trimming trailing line ends
        // lets RETR's own CRLF and dot follow the text directly. For example, "a\r\n.b\r\n"
        // becomes "a\r\n..b".
        return ("\r\n" + message.TrimEnd('\r', '\n')).Replace("\r\n.", "\r\n..").Substring(2);
    }
}
