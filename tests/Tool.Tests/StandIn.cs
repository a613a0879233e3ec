/*
 * Starts SqlServer.Program on port 14330 with test.db and schema.sql once per process through the
 * static constructor. Start only triggers that constructor, and tests run one at a time.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tool.Tests {

    /// <summary>在本进程中启动 SQL Server 替身（App.config 指向 127.0.0.1,14330），只启动一次</summary>
    public static class StandIn {
        static StandIn() {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            SqlServer.Program.Start(14330, Path.Combine(dir, "test.db"), Path.Combine(dir, "schema.sql"));
        }

        public static void Start() {
        }
    }
}
