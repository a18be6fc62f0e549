// Stand-in for the CC app: listens where the mod connects, sends one effect request for each line
// typed on its input ("code [viewer]") and prints the mod's answer to each.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

public static class Program
{
    private static readonly string[] statusNames = { "Success", "Failure", "Unavailable", "Retry" };
    private static readonly ConcurrentDictionary<int, string> sent = new();
    private static readonly object gate = new();
    private static readonly List<TcpClient> mods = new();
    private static int lastId;

    public static void Main()
    {
        var listener = new TcpListener(IPAddress.Loopback, 58430);
        listener.Start();
        Console.WriteLine("CC app stand-in listening on 127.0.0.1:58430; type \"code [viewer]\", e.g. goldup_10 sam");
        new Thread(() => Accept(listener)) { IsBackground = true }.Start();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            Send(words[0], words.Length > 1 ? words[1] : "viewer");
        }
        listener.Stop();
    }

    // Requests go to the newest connection (the mod reconnecting); an older one still open takes over
    // when it closes.
    private static void Accept(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = listener.AcceptTcpClient();
            }
            catch (SocketException)
            {
                return;
            }
            lock (gate)
            {
                mods.Add(client);
            }
            Console.WriteLine("mod connected");
            new Thread(() => Read(client)) { IsBackground = true }.Start();
        }
    }

    // Each answer is one JSON object and a zero byte: {"id", "status", "message"}.
    private static void Read(TcpClient client)
    {
        var message = new List<byte>();
        try
        {
            NetworkStream stream = client.GetStream();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                if (b != 0)
                {
                    message.Add((byte)b);
                    continue;
                }
                using JsonDocument answer = JsonDocument.Parse(message.ToArray());
                message.Clear();
                int id = answer.RootElement.GetProperty("id").GetInt32();
                int status = answer.RootElement.GetProperty("status").GetInt32();
                sent.TryRemove(id, out string code);
                string name = status >= 0 && status < statusNames.Length ? statusNames[status] : "status " + status;
                Console.WriteLine(id + " " + code + ": " + name);
            }
        }
        catch (Exception) {}
        client.Close();
        lock (gate)
        {
            mods.Remove(client);
        }
        Console.WriteLine("mod disconnected");
    }

    // A request: {"id": N, "code": "...", "viewer": "...", "type": 1} and a zero byte.
    private static void Send(string code, string viewer)
    {
        lock (gate)
        {
            if (mods.Count == 0)
            {
                Console.WriteLine("no mod connected: start the game (the example) first; " + code + " not sent");
                return;
            }
            int id = ++lastId;
            sent[id] = code;
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(new { id, code, viewer, type = 1 });
            try
            {
                mods[^1].GetStream().Write([.. json, 0]);
            }
            catch (Exception)
            {
                sent.TryRemove(id, out _);
                lastId--;
                Console.WriteLine("no mod connected: the connection broke; " + code + " not sent");
            }
        }
    }
}
