// Stands in for the client's SDK (VideoOS.Platform): the plug-in definition, the environment with its
// in-process message bus and console log, and the configuration that names the cameras.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using VideoOS.Platform.Background;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;

namespace VideoOS.Platform
{
    public abstract class PluginDefinition
    {
        public abstract void Init();
        public abstract void Close();
        public abstract Guid Id { get; }
        public abstract Guid SharedNodeId { get; }
        public abstract string Name { get; }
        public abstract string Manufacturer { get; }
        public abstract string VersionString { get; }
        public abstract System.Drawing.Image Icon { get; }
        public abstract Collection<SettingsPanelPlugin> SettingsPanelPlugins { get; }
        public abstract List<SidePanelPlugin> SidePanelPlugins { get; }
        public abstract List<BackgroundPlugin> BackgroundPlugins { get; }
    }

    public enum EnvironmentType
    {
        SmartClient = 1
    }

    public delegate object MessageReceiver(Message message, FQID destination, FQID source);

    public class EnvironmentManager
    {
        private readonly List<Tuple<MessageReceiver, MessageIdFilter>> _receivers = new List<Tuple<MessageReceiver, MessageIdFilter>>();

        public static EnvironmentManager Instance { get; } = new EnvironmentManager();

        public EnvironmentType EnvironmentType { get; set; }

        public void Log(bool error, string source, string text, Exception exception = null)
        {
            // Writes one line to the console rather than to the SDK's log files, so a test can
            // read these lines by redirecting Console.Out.
            Console.WriteLine("{0:HH:mm:ss.fff} {1} {2}: {3} {4}", DateTime.Now, error ? "ERROR" : "INFO", source, text, exception);
        }

        public object RegisterReceiver(MessageReceiver receiver, MessageIdFilter filter)
        {
            var token = Tuple.Create(receiver, filter);
            lock (_receivers)
            {
                _receivers.Add(token);
            }
            return token;
        }

        public void UnRegisterReceiver(object token)
        {
            lock (_receivers)
            {
                _receivers.Remove(token as Tuple<MessageReceiver, MessageIdFilter>);
            }
        }

        public Collection<object> SendMessage(Message message)
        {
            List<Tuple<MessageReceiver, MessageIdFilter>> receivers;
            lock (_receivers)
            {
                receivers = _receivers.FindAll(r => r.Item2.MessageId == message.MessageId);
            }

            var answers = new Collection<object>();
            foreach (var receiver in receivers)
            {
                object answer = receiver.Item1(message, null, null);
                if (answer != null)
                {
                    answers.Add(answer);
                }
            }
            return answers;
        }
    }

    public class FQID
    {
        public Guid ObjectId { get; set; }
    }

    public class Item
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// The stand-in's recording server has a camera for every FQID, named by the FQID's id.
    /// </summary>
    public class Configuration
    {
        public static Configuration Instance { get; } = new Configuration();

        public Item GetItem(FQID fqid)
        {
            return new Item { Name = "Camera " + fqid.ObjectId.ToString().Substring(0, 8) };
        }
    }

    public static class ClientControl
    {
        public static readonly Guid PlaybackBuildInWorkSpaceId = new Guid("5c0a6b1e-8f0e-4d7a-9b55-0f3e2a1c7d40");
    }
}
