/*
 * Wraps one handler given at construction; Recv calls it at once on the calling thread with the
 * data in a new RecvEventArgs, so the handler runs on whichever thread receives.
 */
using System;

namespace NORBEFEN
{
    public class RecvEvent
    {
        public delegate void RecvHandler(object sender, RecvEventArgs e);
        private event RecvHandler RecvEvent_;

        public RecvEvent(RecvHandler recvHandler)
        {
            RecvEvent_ += recvHandler;
        }

        public void Recv(byte[] data)
        {
            RecvEvent_(this, new RecvEventArgs(data));
        }
    }

    public class RecvEventArgs : EventArgs
    {
        public RecvEventArgs(byte[] Data)
        {
            this.Data = Data;
        }

        public byte[] Data { get; set; }
    }
}
