/*
 * Counting semaphore built on Monitor: P blocks while the count is zero or less and then takes one
 * unit, V adds one unit and wakes a waiter.
 */
using System;
using System.Threading;
namespace Meldedex.Threading
{
    public class Semaphore
    {
        private int _count;
        public Semaphore() : this(0) { }

        public Semaphore(int count)
        {
            if (count < 0)
                throw new ArgumentException("Semaphore must have a count of at least 0.", "count");
            _count = count;
        }
        public void AddOne() { V(); }
        public void WaitOne() { P(); }
        public void P() { 
            lock (this) {
                // Loop rechecks after each wake, since another thread may take the unit first.
                while (_count <= 0)
                    Monitor.Wait(this, Timeout.Infinite); 
                _count--;
            }
        }
        public void V() { 
            lock (this) {
                _count++; 
                Monitor.Pulse(this);
            }
        }
    }
}
