/*
 * Watches one smart card reader for card insertion and removal on a background thread that the
 * constructor starts at once. Run reads the initial state, then blocks in SCardGetStatusChange
 * with no timeout and calls Manager.OnCardStatusUpdated only when card presence flips. Stop clears
 * the CheckStatus flag, but the loop reads it only after a wait returns. The thread therefore ends
 * on the next status change or failed call, or when the manager returns false.
 */
using System.Threading;

namespace FensaRix.CardReader.CardReading.Reader.Omnikey
{
    class CardManCardDetector
    {
        /// <summary>
        /// Volatile so the worker thread sees the write made in Stop without a lock.
        /// </summary>
        volatile bool CheckStatus;
        Thread RunThread;
        readonly SmartcardContextSafeHandle HandleReader;
        readonly string ReaderName;
        readonly CardMan Manager;
        private const uint SCARD_STATE_PRESENT = 0x00000020;

        public CardManCardDetector(CardMan man, SmartcardContextSafeHandle handle, string name)
        {
            Manager = man;
            HandleReader = handle;
            ReaderName = name;
            CheckStatus = true;
            RunThread = new Thread(Run);
            RunThread.Start();
        }

        public void Stop(bool waitOnThread)
        {
            CheckStatus = false;
            if (RunThread != null)
            {
                if (waitOnThread)
                {
                    System.DateTime now = System.DateTime.Now;
                    // Waits at most 3000 ms. On timeout the thread is left running and only a log
                    // line records it.
                    if (RunThread.Join(3000))
                    {
                        System.TimeSpan timeSpan = System.DateTime.Now - now;
                        Log.Log.Write(this, "Join with detector thread successfully. " + timeSpan.TotalMilliseconds.ToString());
                    }
                    else
                    {
                        Log.Log.Write(this, "Join with detector thread failed");
                    }
                }
                else
                {
                    Log.Log.Write(this, "Doesn't wait on thread.");
                }
                // Cleared so a second Stop call skips both the join and the logging.
                RunThread = null;
            }
        }

        private void Run()
        {
            NativeWin32Functions.SCARD_READERSTATE[] ReaderState = new NativeWin32Functions.SCARD_READERSTATE[1];
            ReaderState[0].szReader = ReaderName;
            ReaderState[0].dwCurrentState = 0;
            ReaderState[0].dwEventState = 0;

            // A 50 ms call with a zero current state just fetches the present state. Its result
            // code is not checked, so a failure leaves dwEventState at 0 and lastPresent false.
            NativeWin32Functions.SCardGetStatusChange(HandleReader, 50, ReaderState, 1);
            bool lastPresent = IsCardPresent(ReaderState[0].dwEventState);

            Log.Log.Write(this, "Start card detection. Current status: " + lastPresent.ToString());

            while (true)
            {
                // Feeding the last reported state back as the current one makes the next infinite
                // wait return only on a change from that state.
                ReaderState[0].dwCurrentState = ReaderState[0].dwEventState;
                ReaderState[0].dwEventState = 0;

                int ret = NativeWin32Functions.SCardGetStatusChange(HandleReader, 0xFFFFFFFF, ReaderState, 1);
                Log.Log.Write(this, "Got status: " + ret.ToString() + " " + ReaderState[0].dwEventState.ToString("x") + " - " + ReaderState[0].dwCurrentState.ToString("x"));

                // Any non-zero result, including one caused by the handle being released, ends the
                // thread, as does a cleared flag.
                if (!CheckStatus || ret != 0)
                {
                    Log.Log.Write(this, "Stopping card detection. ");
                    return;
                }

                bool present = IsCardPresent(ReaderState[0].dwEventState);
                if (present != lastPresent)
                {
                    lastPresent = present;
                    Log.Log.Write(this, "New card status: " + present.ToString());
                    // A false return from the manager ends the thread without touching
                    // CheckStatus.
                    if (!Manager.OnCardStatusUpdated(this, present))
                        return;
                }
            }
        }
        private static bool IsCardPresent(uint status)
        {
            return (status & SCARD_STATE_PRESENT) > 0;
        }

        
    }
}
