/*
 * Drives the configuration tool's Windows-service helpers against the eShop5BigDataHelper service,
 * whose exe sits beside the tests. It checks existence, start, stop, install and uninstall,
 * polling CheckServiceState between steps because state changes take time. The finally blocks stop
 * the service, so a failed assertion doesn't leave it running for the next test.
 */
using System;
using System.Collections;
using System.IO;
using eShop5Config;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The configuration tool's service helpers, through the service-manager stand-in and the
    /// service exe beside the tests.
    /// </summary>
    public class ServiceControlTests
    {
        const string Name = "eShop5BigDataHelper";
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eShopBigDataHelper.exe");

        /// <summary>
        /// Polls CheckServiceState every half second for up to 15 seconds through
        /// ServiceTests.WaitFor.
        /// </summary>
        static bool WaitFor(State state)
        {
            return ServiceTests.WaitFor(() => SIFunc.CheckServiceState(Name) == state, 15);
        }

        [Fact]
        public void StartAndStopChangeTheServiceState()
        {
            // The lookup matches regardless of case and surrounding spaces: the padded upper-case
            // name is found.
            Assert.True(SIFunc.IsServiceExist(" ESHOP5BIGDATAHELPER "));
            Assert.True(SIFunc.StartWinService(Name));
            try
            {
                Assert.True(WaitFor(State.Running));
                // Starting an already running service gives false, and so does stopping a stopped
                // one further down.
                Assert.False(SIFunc.StartWinService(Name));
            }
            finally
            {
                Assert.True(SIFunc.StopWinService(Name));
            }
            Assert.True(WaitFor(State.Stop));
            Assert.False(SIFunc.StopWinService(Name));
        }

        [Fact]
        public void AnUnknownServiceIsNotThere()
        {
            Assert.False(SIFunc.IsServiceExist("NoSuchService"));
            // Unknown names give false from each helper instead of throwing.
            Assert.False(SIFunc.StartWinService("NoSuchService"));
            Assert.False(SIFunc.StopWinService("NoSuchService"));
        }

        [Fact]
        public void InstallStartsTheServiceAndUninstallRemovesIt()
        {
            // Installing with an empty Hashtable also starts the service, which the wait below
            // confirms.
            Assert.True(SIFunc.InstallService(new Hashtable(), Exe));
            try
            {
                Assert.True(WaitFor(State.Running));
            }
            finally
            {
                SIFunc.StopWinService(Name);
                WaitFor(State.Stop);
            }
            // Uninstall takes the exe path, not the service name.
            Assert.True(SIFunc.UninstallWinService(Exe));

            string missing = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "missing.exe");
            // A path with no exe behind it makes both install and uninstall return false.
            Assert.False(SIFunc.InstallService(new Hashtable(), missing));
            Assert.False(SIFunc.UninstallWinService(missing));
        }
    }
}
