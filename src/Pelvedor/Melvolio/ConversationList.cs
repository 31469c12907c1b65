using System;
using System.Collections.Generic;
using System.IO;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// Every conversation, keyed by the other party's address.
    /// </summary>
    public static class ConversationList
    {
        private static readonly Dictionary<string, Conversation> conversations = new Dictionary<string, Conversation>();

        /// <summary>
        /// Lock it while using it from more than one thread.
        /// </summary>
        public static Dictionary<string, Conversation> Conversations
        {
            get { return conversations; }
        }

        /// <summary>
        /// The conversation with the device, started when there is none; null for no device.
        /// </summary>
        public static Conversation GetConversation(Device device)
        {
            if (device == null)
            {
                return null;
            }
            lock (conversations)
            {
                Conversation c;
                if (!conversations.TryGetValue(device.Address, out c))
                {
                    c = new Conversation(device);
                    conversations[device.Address] = c;
                }
                return c;
            }
        }

        /// <summary>
        /// Loads the saved conversations; a file that can't be read is skipped.
        /// </summary>
        public static void Load()
        {
            foreach (string file in Directory.GetFiles(Conversation.Folder, "*.xml"))
            {
                try
                {
                    Conversation c = Conversation.Load(file);
                    if (c != null)
                    {
                        lock (conversations)
                        {
                            conversations[c.OtherParty.Address] = c;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.Write("Failed to load conversation {0}: {1}", file, ex);
                }
            }
        }

        public static void SaveConversations()
        {
            List<Conversation> all;
            lock (conversations)
            {
                all = new List<Conversation>(conversations.Values);
            }
            foreach (Conversation c in all)
            {
                c.Save();
            }
        }
    }
}
