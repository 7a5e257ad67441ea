/*
 * Runs a device search in the background that repeats until stopped, and keeps the latest result
 * for other threads to read. start clears the stop flag and launches SearchLoop asynchronously.
 * Each pass copies the target set by set_dev_to_search, calls THCControl.SearchDevice and stores
 * the result that found returns. stop only sets the flag.
 */
using ZennoRix.Devices;
using System.Threading;

namespace ZennoRix.THC
{
    public partial class THCBgndSearch
    {
        private static object syncRoot = new object();
        private static DevDescr devToSearch;
        private static IPDevDescr foundDevice;
        private static bool stopRequested;
        private static THCLogger logger;

        private static void SearchLoop()
        {
            while (!stopRequested)
            {
                DevDescr device;
                lock (syncRoot)
                {
                    // Copying the target under the lock lets the search run unlocked, so callers
                    // of set_dev_to_search or found are not blocked while it works.
                    device = devToSearch;
                }
                IPDevDescr searchResult = THCControl.SearchDevice(device, logger);
                lock (syncRoot)
                {
                    foundDevice = searchResult;
                }
                // A stop request takes effect only after this 5000 ms pause ends, and after any
                // search that is in progress.
                Thread.Sleep(5000);
            }
        }

        public static void set_dev_to_search(DevDescr a_dev_to_search)
        {
            lock (syncRoot)
            {
                devToSearch = a_dev_to_search;
            }
        }

        public static void start()
        {
            lock (syncRoot)
            {
                stopRequested = false;
            }
            new SearchCallback(SearchLoop).BeginInvoke(null, null);
        }

        public static void stop()
        {
            lock (syncRoot)
            {
                stopRequested = true;
            }
        }

        public static IPDevDescr found()
        {
            lock (syncRoot)
            {
                return foundDevice;
            }
        }
    }
}
