// Stand-in for the XDMessaging library, with only the members that the service and the tray
// program call. A broadcaster writes each message as a file in its channel's folder, under a
// place that every process of the machine reaches (ProgramData on Windows, /tmp elsewhere); a
// listener polls the folders of the channels that it registered and raises MessageReceived once
// for each message that appeared there after it registered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace XDMessaging
{
    public enum XDTransportMode
    {
        HighPerformanceUI
    }

    public class DataGram
    {
        public DataGram(string channel, string message)
        {
            Channel = channel;
            Message = message;
        }

        public string Channel { get; private set; }
        public string Message { get; private set; }
    }

    public class XDMessageEventArgs : EventArgs
    {
        public XDMessageEventArgs(DataGram dataGram)
        {
            DataGram = dataGram;
        }

        public DataGram DataGram { get; private set; }
    }

    public interface IXDListener
    {
        event EventHandler<XDMessageEventArgs> MessageReceived;
        void RegisterChannel(string channelName);
    }

    public interface IXDBroadcaster
    {
        void SendToChannel(string channelName, string message);
    }

    public class XDMessagingClient
    {
        public XDListeners Listeners { get; } = new XDListeners();
        public XDBroadcasters Broadcasters { get; } = new XDBroadcasters();
    }

    public class XDListeners
    {
        public IXDListener GetListenerForMode(XDTransportMode mode)
        {
            return new FileListener();
        }
    }

    public class XDBroadcasters
    {
        public IXDBroadcaster GetBroadcasterForMode(XDTransportMode mode)
        {
            return new FileBroadcaster();
        }
    }

    static class ChannelFolder
    {
        static readonly string Root = Path.Combine(
            Environment.OSVersion.Platform == PlatformID.Win32NT
                ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                : "/tmp",
            "XDMessaging");

        public static string Of(string channelName)
        {
            return Directory.CreateDirectory(Path.Combine(Root, channelName)).FullName;
        }

        // Message files are named by the time they were sent, so that ordinal order is sending order.
        public static List<string> Messages(string channelName)
        {
            return Directory.GetFiles(Of(channelName), "*.msg").OrderBy(f => f, StringComparer.Ordinal).ToList();
        }
    }

    class FileBroadcaster : IXDBroadcaster
    {
        static readonly TimeSpan Kept = TimeSpan.FromMinutes(1);

        public void SendToChannel(string channelName, string message)
        {
            string name = Path.Combine(ChannelFolder.Of(channelName), DateTime.UtcNow.Ticks.ToString("D19") + "-" + Guid.NewGuid().ToString("N"));
            // Written under another name first, so that a listener never reads half a message.
            File.WriteAllText(name + ".tmp", message, Encoding.UTF8);
            File.Move(name + ".tmp", name + ".msg");

            foreach (string old in ChannelFolder.Messages(channelName))
            {
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(old) > Kept)
                {
                    try { File.Delete(old); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
    }

    class FileListener : IXDListener
    {
        private readonly Dictionary<string, HashSet<string>> seen = new Dictionary<string, HashSet<string>>();
        private readonly Timer timer;

        public FileListener()
        {
            timer = new Timer(Poll, null, 100, 100);
        }

        public event EventHandler<XDMessageEventArgs> MessageReceived;

        public void RegisterChannel(string channelName)
        {
            lock (seen)
            {
                if (!seen.ContainsKey(channelName))
                {
                    seen[channelName] = new HashSet<string>(ChannelFolder.Messages(channelName));
                }
            }
        }

        private void Poll(object state)
        {
            if (!Monitor.TryEnter(seen))
            {
                return;
            }
            try
            {
                foreach (var channel in seen.ToList())
                {
                    List<string> present = ChannelFolder.Messages(channel.Key);
                    List<string> fresh = present.Where(f => !channel.Value.Contains(f)).ToList();
                    channel.Value.IntersectWith(present);
                    channel.Value.UnionWith(fresh);

                    foreach (string file in fresh)
                    {
                        string message;
                        try { message = File.ReadAllText(file, Encoding.UTF8); }
                        catch (IOException) { continue; }

                        MessageReceived?.Invoke(this, new XDMessageEventArgs(new DataGram(channel.Key, message)));
                    }
                }
            }
            finally
            {
                Monitor.Exit(seen);
            }
        }
    }
}
