/*
 * Runs a raw TCP listener for the lifetime of the ASP.NET application. Application_Start binds
 * port 1200 and starts an accept thread, which starts one ReceiveHandler thread per connection.
 * Each handler uses MessageEnd to cut base64 messages out of the byte stream and decodes them. A
 * 134-character status record is inserted into the ClientState table, and a "logs" upload is
 * written to a zip file. Open connections are tracked in OnlineIPCache, keyed by the remote
 * "ip:port" string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ASP
{
    public class global_asax : System.Web.HttpApplication
    {
        private void Application_Start(object sender, EventArgs e)
        {
            int port = 1200;
            IPAddress ip = IPAddress.Any;

            //创建网络端口
            IPEndPoint localEP = new IPEndPoint(ip, port);
            Socket serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Set before Bind so the port can be bound again after a restart while earlier sockets
            // on it have not fully closed.
            serverSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            serverSocket.Bind(localEP);
            serverSocket.Listen(100);

            Thread t_accept = new Thread(new ParameterizedThreadStart(AcceptConnection));
            t_accept.Start(serverSocket);

            // Kept in application state so that Application_End, which runs as a separate event,
            // can reach the thread and socket to stop them.
            Application["acceptThread"] = t_accept;
            Application["serverSocket"] = serverSocket;
        }

        private void Application_End(object sender, EventArgs e)
        {
            Thread t = Application["acceptThread"] as Thread;
            if (t != null)
                t.Abort();
            //关闭端口，Accept 才会返回
            (Application["serverSocket"] as Socket)?.Close();
        }

        private void Application_Error(object sender, EventArgs e)
        {

        }

        private void Session_Start(object sender, EventArgs e)
        {

        }

        private void Session_End(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Loops forever. Each accepted socket gets its own thread running ReceiveHandler, and any
        /// exception, including one from Accept, is swallowed before the loop tries again.
        /// </summary>
        private void AcceptConnection(Object serverSocket)
        {
            while (true)
            {
                try
                {
                    Socket serverSocket1 = serverSocket as Socket;
                    Socket connectSocket = serverSocket1.Accept();

                    Thread t_receive = new Thread(new ParameterizedThreadStart(ReceiveHandler));
                    t_receive.Start(connectSocket);
                }
                catch (Exception ex)
                {

                }
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside the '...' literals of the SQL text. Null
        /// stays null, which string.Format renders as empty.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        //消息止于 = 补位所在的四个字符，无补位的止于其后无数据
        private static int MessageEnd(Socket socket, byte[] buffer, int from, int received)
        {
            // Returns the byte length of the first complete message in buffer[0..received), or 0
            // to wait for more data. Base64 pads only its last 4-character group, so the message
            // ends with the group holding the '='. For example, '=' at index 10 gives 10/4*4+4 =
            // 12, which is returned only once 12 bytes have arrived.
            int padding = Array.IndexOf(buffer, (byte)'=', from, received - from);
            if (padding >= 0)
                return padding / 4 * 4 + 4 <= received ? padding / 4 * 4 + 4 : 0;
            // Without padding, all received bytes count as one message once nothing becomes
            // readable within one second (Poll takes microseconds) or no bytes are waiting.
            return received > 0 && (!socket.Poll(1000000, SelectMode.SelectRead) || socket.Available == 0) ? received : 0;
        }

        private void ReceiveHandler(object connectSocket)
        {
            Socket olds = null;

            Socket connectSocket1 = connectSocket as Socket;
            string ipAndport = "";

            try
            {
                ipAndport = connectSocket1.RemoteEndPoint.ToString();

                // Registers this connection only if the cache holds no socket for the endpoint.
                // olds receives any existing socket but is not used afterwards.
                if (!OnlineIPCache.IsExistSocket(ipAndport, ref olds))
                    OnlineIPCache.AddSocket(ipAndport, connectSocket1);

                string receiveMsg = "";
                // Each connection gets one fixed buffer of 102,400,000 bytes. A message must fit
                // in it together with any bytes still pending.
                byte[] receiveBuffer = new byte[1024 * 1000 * 100];
                int received = 0;

                while (true)
                {
                    int length = connectSocket1.Receive(receiveBuffer, received, receiveBuffer.Length - received, SocketFlags.None);
                    // The scan restarts 3 bytes back. A '=' in the last 3 bytes of the previous
                    // read may have sat in an incomplete group, for which MessageEnd returned 0.
                    int end, from = Math.Max(0, received - 3);
                    received += length;

                    while (length > 0 && (end = MessageEnd(connectSocket1, receiveBuffer, from, received)) > 0)
                    {
                        receiveMsg = Encoding.UTF8.GetString(receiveBuffer, 0, end);
                        // Moves the leftover bytes of the next message to the front. received then
                        // counts only those bytes, and from is reset so they are scanned from the
                        // start.
                        Buffer.BlockCopy(receiveBuffer, end, receiveBuffer, 0, received -= end);
                        from = 0;
                        byte[] output = Convert.FromBase64String(receiveMsg);
                        receiveMsg = Encoding.UTF8.GetString(output);

                        // Character layout of a status record: 0-1 type "01", 2-15 yyyyMMddHHmmss,
                        // 16-23 device, 24-31 business number, 32-37 serial, 38-39 state code,
                        // 40-89 transaction name, 90-133 remark (90+44 = 134).
                        if (receiveMsg.Length == 134)
                        {
                            if(receiveMsg.Substring(0,2) == "01")
                            {
                                // Date stays empty, and the whole timestamp goes into Time as
                                // yyyy/MM/dd HH:mm:ss.
                                string Date = "";
                                string Time = receiveMsg.Substring(2, 4) + "/" + receiveMsg.Substring(6, 2) + "/"
                                   + receiveMsg.Substring(8, 2) + " " + receiveMsg.Substring(10, 2) + ":"
                                    + receiveMsg.Substring(12, 2) + ":" + receiveMsg.Substring(14, 2);

                                string Device = receiveMsg.Substring(16, 8);
                                string BizNo = receiveMsg.Substring(24, 8);
                                string SerialNo = receiveMsg.Substring(32, 6);
                                string State = "";
                                // An unknown state code leaves State empty; the record is still
                                // inserted.
                                switch (receiveMsg.Substring(38, 2))
                                {
                                    case "01":
                                        State = "开机模式"; break;
                                    case "02":
                                        State = "维护模式"; break;
                                    case "03":
                                        State = "暂停模式"; break;
                                    case "04":
                                        State = "交易中"; break;
                                    case "05":
                                        State = "零状态"; break;
                                    default:
                                        break;
                                }
                                string TransName = receiveMsg.Substring(40, 50);
                                string Remark = receiveMsg.Substring(90, 44);
                                string PI_State = "insert into ClientState (IP,Date,Time,Device,BizNo,SerialNo,State,TransName,Remark) values('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}')";

                                PI_State = string.Format(PI_State, SqlQuote(ipAndport), SqlQuote(Date), SqlQuote(Time), SqlQuote(Device), SqlQuote(BizNo), SqlQuote(SerialNo), SqlQuote(State), SqlQuote(TransName), SqlQuote(Remark));

                                //增加日志记录ip地址
                                SqlHelper sh = new SqlHelper();
                                sh.ExecuteNonQuery(PI_State);
                            }
                        }
                        else if(receiveMsg.Length > 32)
                        {
                            // Log upload: characters 4-31 name the file, and the decoded bytes
                            // after the first 32 are the zip contents. Character and byte offsets
                            // agree only when those 32 header characters are single bytes in
                            // UTF-8.
                            if(receiveMsg.Substring(0,4) == "logs")
                            {
                                List<byte> bytes = output.ToList();
                                bytes.RemoveRange(0, 32);
                                byte[] logs = bytes.ToArray();
                                // GetFileName drops any directory part of the name, so the file is
                                // written directly into the application base directory.
                                File.WriteAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"{Path.GetFileName(receiveMsg.Substring(4, 28))}.zip"), logs);
                            }
                        }
                       
                    }
                    // Receive returning 0 means the peer closed its side. Bytes still pending in
                    // the buffer are dropped, because the inner loop runs only when length > 0.
                    if (length == 0)
                    {
                        connectSocket1.Close();
                        OnlineIPCache.removeSocket(ipAndport);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as invalid base64 or a database error, ends the connection.
                // The socket is shut down if still connected, then closed and removed from the
                // cache.
                Console.Error.WriteLine(ipAndport + ": " + ex);
                if (connectSocket1.Connected)
                    connectSocket1.Shutdown(SocketShutdown.Both);
                connectSocket1.Close();
                OnlineIPCache.removeSocket(ipAndport);
            }

        }
    }
}
