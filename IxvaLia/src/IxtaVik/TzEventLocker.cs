namespace IxtaVik
{
    /// <summary>
    /// A counted guard against reentrant event handling: each Lock needs its Unlock, and the
    /// guard is unlocked only when every Lock has been released.
    /// </summary>
    public class TzEventLocker
    {
        private int count;

        public TzEventLocker(bool unlocked)
        {
            count = unlocked ? 0 : 1;
        }

        public void Lock()
        {
            count++;
        }

        public void Unlock()
        {
            if (count > 0)
                count--;
        }

        /// <summary>Setting true takes one lock if none is held; setting false releases all.</summary>
        public bool Locked
        {
            get { return count > 0; }
            set { count = value ? System.Math.Max(count, 1) : 0; }
        }

        public bool Unlocked
        {
            get { return count == 0; }
            set { Locked = !value; }
        }
    }
}
