/*
 * Splits a stream of text chunks into whole JSON objects and raises MessageReceived once per
 * object. Enqueue hands each chunk, under one lock, to the current Status. FindStartStatus drops
 * text up to the first '{' and passes the rest to a new FindEndStatus. That state buffers until
 * the braces balance, fires the event with the message and its type, switches back to
 * FindStartStatus and re-enqueues whatever followed. Status is the only state kept between calls,
 * so one message may span many chunks and one chunk may hold several messages.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;

namespace TPipe.Communication.Protocol
{

    public class TBus
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType); 

        public interface IStatus
        {
            void Enqueue(String data);
        }

        public class FindStartStatus : IStatus
        {

            private readonly TBus mTBus;

            public FindStartStatus(TBus tBus)
            {
                this.mTBus = tBus;
            }

            /// <summary>
            /// If the chunk has no '{', all of it is dropped and the state stays, so the next chunk
            /// is searched the same way; for "ab{" the text from index 2 is passed on.
            /// </summary>
            public void Enqueue(String data)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    char c = data[i];

                    if ('{' == c)
                    {
                        mTBus.Status = new FindEndStatus(mTBus);
                        mTBus.Status.Enqueue(data.Substring(i));
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Collects one message across chunks until its braces outside strings balance. A new
        /// instance is made per message, so the count, the string state and the buffer always
        /// start empty.
        /// </summary>
        private class FindEndStatus : IStatus
        {

            private readonly TBus mTBus;
            private Int32 mOpenedBraces;
            private Boolean mInString;
            private Boolean mEscaped;
            private String mData;

            public FindEndStatus(TBus tBus)
            {
                this.mData = "";
                this.mTBus = tBus;
            }

            public void Enqueue(String data)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    char c = data[i];

                    // A brace inside a JSON string is text. A backslash there escapes the next
                    // character, so \" does not end the string.
                    if (mInString)
                    {
                        if (mEscaped)
                            mEscaped = false;
                        else if ('\\' == c)
                            mEscaped = true;
                        else if ('"' == c)
                            mInString = false;
                    }
                    else if ('"' == c)
                    {
                        mInString = true;
                    }
                    else if ('{' == c)
                    {
                        mOpenedBraces++;
                    }
                    else if ('}' == c)
                    {
                        mOpenedBraces--;
                    }

                    // The first character this state ever sees is the opening '{', so the count
                    // stays at least 1 until that brace closes; {"a":{}} reaches 0 at its last
                    // '}'.
                    if (mOpenedBraces == 0)
                    {
                        // Earlier chunks are already in mData, so the chunks {"a": and 1}x yield
                        // {"a":1}, and x is sent on.
                        mData += data.Substring(0, i + 1);
                        TBus.FireMessageReceived(mTBus, new MessageReceivedEventArgs(GetMessageType(mData), mData));
                        mTBus.Status = new FindStartStatus(mTBus);
                        // The rest goes back through TBus.Enqueue, which re-enters the lock on the
                        // same thread; each further message in one chunk adds a nested call.
                        mTBus.Enqueue(data.Substring(i + 1));
                        return;
                    }
                }

                mData += data;
            }

        }

        public delegate void MessageReceivedEventHandler(Object sender, MessageReceivedEventArgs e);
        public event MessageReceivedEventHandler MessageReceived;

        public IStatus Status { get; set; }

        private readonly Object lockThis = new Object();

        public TBus()
        {
        }

        public void Enqueue(String data)
        {
            // Keeps chunks from different threads from interleaving their state changes; Status is
            // created on first use.
            lock (lockThis)
            {
                if (Status == null)
                {
                    Status = new FindStartStatus(this);
                }

                Status.Enqueue(data);
            }
        }

        protected static void FireMessageReceived(TBus instance, MessageReceivedEventArgs args)
        {
            if (instance != null && instance.MessageReceived != null)
            {
                MessageReceivedEventHandler handler = instance.MessageReceived;
                // Handlers run on the thread pool, so handlers for successive messages may overlap
                // or run out of order, and their exceptions never reach Enqueue.
                Task.Run(() => handler(instance, args));
            }
        }

        /// <summary>
        /// req is checked before rsp, so an object with both is a Request; invalid JSON, neither
        /// key or any exception gives Unknown.
        /// </summary>
        public static MessageType GetMessageType(String content)
        {
            try
            {
                dynamic obj = JsonConvert.DeserializeObject(content);

                if (null != obj && obj.req != null)
                {
                    return MessageType.Request;
                }
                else if (null != obj && obj.rsp != null)
                {
                    return MessageType.Response;
                }
            }
            catch
            {
                return MessageType.Unknown;
            }

            return MessageType.Unknown;
        }
    }

}
