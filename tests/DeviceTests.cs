/*
 * Acts as a device against the running server: it sends Base64-encoded messages over TCP port
 * 1200, then polls the PostgreSQL ClientState table or the site folder until the server's effect
 * appears. Fixed-width reports come from Report, and every test uses fresh random device names, so
 * rows left from earlier runs don't match.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;
using Xunit;

// Works as a device does, against the site that ./start started.
public class DeviceTests
{
    static readonly string Site = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src"));
    const string Database = "Host=localhost;Database=program;Username=program;Password=program";

    static string NewName() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The header's date and time become the Time column "2026/12/13 10:59:30"; 16+8+8+6+2+50+44
    /// gives 134 characters in all.
    /// </summary>
    static string Report(string device, string state, string remark) =>
        "0120261213105930" + device + "BIZ00001" + "SER001" + state + "Trans".PadRight(50) + remark.PadRight(44);

    static TcpClient Send(byte[] message, TcpClient client = null)
    {
        client ??= new TcpClient("127.0.0.1", 1200);
        // Each call Base64-encodes only its own message.
        client.GetStream().Write(Encoding.ASCII.GetBytes(Convert.ToBase64String(message)));
        return client;
    }

    static TcpClient Send(string text, TcpClient client = null) => Send(Encoding.UTF8.GetBytes(text), client);

    static T Poll<T>(Func<T> result) where T : class
    {
        // Tries up to 50 times, 100 ms apart, which gives the server about five seconds, then
        // returns null.
        for (var i = 0; i < 50; i++, Thread.Sleep(100))
            if (result() is T found)
                return found;
        return null;
    }

    static string[] Row(string device)
    {
        using var connection = new NpgsqlConnection(Database);
        connection.Open();
        using var command = new NpgsqlCommand(
            "SELECT IP, Date, Time, Device, BizNo, SerialNo, State, TransName, Remark FROM ClientState WHERE Device = @device", connection);
        command.Parameters.AddWithValue("device", device);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return null;
        var row = Enumerable.Range(0, 9).Select(reader.GetString).ToArray();
        // A second row for the same device fails the test.
        Assert.False(reader.Read());
        return row;
    }

    [Fact]
    public void StatusReportIsStoredAsOneRow()
    {
        string known = NewName(), unknown = NewName(), remark = @"it's a \ remark";
        // the first report split over two reads, the rest of it and the second in one read
        var both = Encoding.ASCII.GetBytes(string.Concat(new[] { Report(unknown, "99", remark), Report(known, "04", remark) }
            .Select(report => Convert.ToBase64String(Encoding.UTF8.GetBytes(report)))));
        using var device = new TcpClient("127.0.0.1", 1200);
        // With an ASCII remark each report is 134 bytes, which is 180 Base64 characters, so 101
        // bytes cuts the first report mid-way and the server must join reads before decoding.
        device.GetStream().Write(both, 0, 101);
        Thread.Sleep(100);
        device.GetStream().Write(both, 101, both.Length - 101);

        var port = ((IPEndPoint)device.Client.LocalEndPoint).Port;
        // State 04 is expected as 交易中, and IP is this client's own ip:port.
        Assert.Equal(new[] { "127.0.0.1:" + port, "", "2026/12/13 10:59:30", known, "BIZ00001", "SER001", "交易中",
            "Trans".PadRight(50), remark.PadRight(44) }, Poll(() => Row(known)));
        // The unknown state code 99 still yields a row, with an empty State column.
        Assert.Equal("", Poll(() => Row(unknown))?[6]);
    }

    [Fact]
    public void LogUploadIsSavedAsZipInTheSiteFolder()
    {
        var zip = new byte[] { 0x50, 0x4B, 3, 4, 0, 0xFF, 0xFE, 13, 10 };
        // For the name starting with ../ the file is expected under its file-name part only,
        // inside the site folder.
        foreach (var name in new[] { NewName().PadRight(28, 'x'), ("../" + NewName()).PadRight(28, 'x') })
        {
            var path = Path.Combine(Site, Path.GetFileName(name) + ".zip");
            using var device = Send(Encoding.ASCII.GetBytes("logs" + name).Concat(zip).ToArray());
            // Waits for a non-empty file, since it may exist before its bytes are written.
            Assert.Equal(zip, Poll(() => File.Exists(path) && File.ReadAllBytes(path) is { Length: > 0 } saved ? saved : null));
            File.Delete(path);
            Assert.False(File.Exists(Path.Combine(Site, name + ".zip")));
        }
    }

    [Fact]
    public void ErrorsStoreNothingAndStopOnlyTheirOwnConnection()
    {
        // devices that reset their connection at once and while read, and a web request that fails
        using var read = new TcpClient("127.0.0.1", 1200);
        for (var i = 0; i < 20; i++)
            new TcpClient("127.0.0.1", 1200).Client.Close(0);
        Thread.Sleep(300);
        read.Client.Close(0);
        // The web server on 8080 must still answer after those resets.
        Assert.Equal(HttpStatusCode.NotFound, new HttpClient().GetAsync("http://127.0.0.1:8080/missing").Result.StatusCode);

        using (var garbage = new TcpClient("127.0.0.1", 1200))
        {
            garbage.GetStream().Write("not Base64!"u8);
            garbage.ReceiveTimeout = 5000;
            // A read of 0 bytes within the 5-second timeout means the server closed this
            // connection.
            Assert.Equal(0, garbage.GetStream().Read(new byte[1]));
        }

        string ignored = NewName(), later = NewName();
        // [..133] drops the report's last character.
        using var device = Send(Report(ignored, "01", "")[..133]);
        Thread.Sleep(300);
        Send("02" + Report(ignored, "01", "")[2..], device);
        Thread.Sleep(300);
        Send(Report(later, "01", ""), device);
        // A later valid report on the same connection is still stored, while the cut report and
        // the one with 02 in front leave no row.
        Assert.NotNull(Poll(() => Row(later)));
        Assert.Null(Row(ignored));
    }
}
