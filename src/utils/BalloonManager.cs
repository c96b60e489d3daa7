/*
 * Keeps an ordered list of balloon-tip reasons, each flagged pending or handled, with every list
 * access taken under one lock object. EnableBalloon adds a reason once or, when forced, re-arms a
 * handled one. DisableBalloon marks a pending reason handled, and GetCurrentBalloon reports the
 * earliest pending one. Entries are never removed, so once a reason is added it stays in the list
 * and its Handled flag decides whether it is reported.
 */
using System;
using System.Collections.Generic;

namespace dalnenix.lc.utils
{
    public class BalloonManager
    {
        public enum BalloonReason
        {
            BR_NONE = 0,
            BR_DEVICE_STATUS = 1,
            BR_DOWNLOAD_FAILURE = 2,
            BR_UPGRADE_FAILURE = 3
        }

        public BalloonManager()
        {

        }

        /// <summary>
        ///  reason is to show balloon tips. if forced and it exists in manager, show it again.
        /// </summary>
        public void EnableBalloon(BalloonReason reason, bool force)
        {
            // The lookup and the insert are one step, so two threads can't both insert a reason.
            lock (this.syncLock)
            {
                // With force, an entry that is already present is flipped from handled back to
                // pending. If it is still pending, UpdateReason finds no handled match and leaves
                // it as it is.
                if (force)
                {
                    if (this.FindReason(reason))
                    {
                        this.UpdateReason(reason, false);
                    }
                    else
                    {
                        this.InsertReason(reason);
                    }
                }
                else
                {
                    // Without force, a reason that is already present, pending or handled, is left
                    // alone, so a handled reason is not reported again.
                    if (!this.FindReason(reason))
                    {
                        this.InsertReason(reason);
                    }
                }
            }
        }

        /// <summary>
        /// reason is handled, don't need to show i.e.
        /// </summary>
        public void DisableBalloon(BalloonReason reason)
        {
            // A reason that was never added is ignored. One that is already handled finds no
            // pending match in UpdateReason and stays handled.
            if (this.FindReason(reason))
            {
                UpdateReason(reason, true);
            }
        }

        public BalloonReason GetCurrentBalloon()
        {
            lock (this.syncLock)
            {
                // Scans in insertion order. For example, with DEVICE_STATUS added before
                // DOWNLOAD_FAILURE and both pending, DEVICE_STATUS is returned until it is marked
                // handled.
                foreach (Element item in this.policyList)
                {
                    if ((item.Reason != BalloonReason.BR_NONE) && (!item.Handled))
                    {
                        return item.Reason;
                    }
                }

                return BalloonReason.BR_NONE;
            }
        }

        /// <summary>
        /// A value type, so reading it from the list gives a copy. That is why UpdateReason
        /// replaces an entry instead of setting Handled on it.
        /// </summary>
        protected struct Element
        {
            public BalloonReason Reason;
            public bool Handled;
            public bool AlwaysHidden;

            public Element(BalloonReason reason, bool isHandled)
            {
                Reason = reason;
                Handled = isHandled;
                AlwaysHidden = false;
            }
        }
        /// <summary>
        /// The lock is re-entrant, so EnableBalloon can call this while it already holds syncLock.
        /// </summary>
        protected bool FindReason(BalloonReason reason)
        {
            lock (this.syncLock)
            {
                foreach (Element item in this.policyList)
                {
                    if (item.Reason == reason)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        protected int IndexofReason(BalloonReason reason, bool isHandled)
        {
            lock (this.syncLock)
            {
                for (int i = 0; i < this.policyList.Count; i++)
                {
                    Element item = this.policyList[i];
                    if ((item.Reason == reason) && (item.Handled == isHandled))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        protected void InsertReason(BalloonReason reason)
        {
            lock (this.syncLock)
            {
                this.policyList.Add(new Element(reason, false));
            }
        }

        protected void UpdateReason(BalloonReason reason, bool isHandled)
        {
            // Looks for the entry in the opposite state: marking it handled (true) searches for a
            // pending entry (false). When there is no match, the result is -1 and nothing changes.
            int index = this.IndexofReason(reason, !isHandled);
            if (index >= 0)
            {
                lock (this.syncLock)
                {
                    // Removing and then inserting at the same index keeps the list order that
                    // GetCurrentBalloon depends on.
                    this.policyList.RemoveAt(index);
                    this.policyList.Insert(index, new Element(reason, isHandled));
                }
            }
        }
        IList<Element> policyList = new List<Element>();

        private System.Object syncLock = new System.Object();
    }

}
