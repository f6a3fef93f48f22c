/*
 * Bundles one outgoing command with its bytes, try count, creation time, state and reply, plus a
 * callback and a TaskCompletionSource through which the reply can be passed on.
 */
using System;
using System.Threading.Tasks;
using Valmezo.CustomControls;

namespace Valmezo.Models
{
    public class MsgWrapper
    {
        public string CmdName;
        public byte[] MsgBytes;
        public int Tries;
        public DateTime CreatedTimeStamp;
        public Display.MessageState State;
        public byte[] ReplyBytes;
        public Action<MsgWrapper> CallBackHandler;
        public TaskCompletionSource<byte[]> TCS;
    }
}
