/*
 * Tests for the AlbeRix core library. They cover NLog-based logging, persisted user settings, the
 * binder and config lookups, and the screen and service managers. They also cover SQLite-backed
 * application data, runtime-compiled expressions, a memory-mapped IPC queue and module static
 * initialisation. The rest exercise a reentrant lock, parsing and encoding helpers, CRC, a retry
 * loop, a circular buffer and multicast invocation. Each test builds its own objects. Tests that
 * touch the file system make unique names through TempName and delete them in finally blocks. The
 * logging test puts back the process-wide NLog configuration it replaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Mono.Data.Sqlite;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.Collections;
using PRIVIVAN.AlbeRix.Config;
using PRIVIVAN.AlbeRix.Data.AppDatabase;
using PRIVIVAN.AlbeRix.Data.DBStore.SQLite;
using PRIVIVAN.AlbeRix.DataEngine;
using PRIVIVAN.AlbeRix.DynamicExpressions;
using PRIVIVAN.AlbeRix.Helpers;
using PRIVIVAN.AlbeRix.Ipc;
using PRIVIVAN.AlbeRix.Logging;
using PRIVIVAN.AlbeRix.Service;
using PRIVIVAN.AlbeRix.Simulation;
using PRIVIVAN.AlbeRix.UI.Screen;
using Xunit;

namespace Tests
{
    // Not nested: Mono names the settings section after the type, and a nested type's name does
    // not make a valid section name.
    public class CoreTestSettings : AlbeRixSettings
    {
        /// <summary>
        /// A user-scoped setting. When the store holds no value, the default string "7" is turned
        /// into the int the getter casts to; the settings test relies on that 7.
        /// </summary>
        [AlbeRixSetting(AlbeRixSettingAttribute.SettingType.User)]
        [AlbeRixDefaultSettingValue("7")]
        public int Counter
        {
            get { return (int)this["Counter"]; }
            set { this["Counter"] = value; }
        }
    }

    public class CoreTests
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no hyphens, so each call gives a distinct
        /// file, map or queue name without separator characters.
        /// </summary>
        private static string TempName(string prefix)
        {
            return prefix + "-" + Guid.NewGuid().ToString("N");
        }

        [Fact]
        public void Log_WritesToTheFileOfTheLoadedConfiguration()
        {
            var logFile = Path.Combine(Path.GetTempPath(), TempName("corelog") + ".log");
            var configFile = Path.Combine(Path.GetTempPath(), TempName("corelog") + ".config");
            // Only the logger named AppLog is routed to the single file target. The layout joins
            // logger name, message and exception with '|', which is the shape the Contains checks
            // below match.
            File.WriteAllText(configFile,
                "<nlog xmlns='http://www.nlog-project.org/schemas/NLog.xsd' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>" +
                "<targets><target name='f' xsi:type='File' fileName='" + logFile + "' layout='${logger}|${message}|${exception}' /></targets>" +
                "<rules><logger name='AppLog' minlevel='Trace' writeTo='f' /></rules></nlog>");
            // The configuration is global to the process, so it is kept here and put back in
            // finally for the other tests that log.
            var previous = NLog.LogManager.Configuration;
            try
            {
                Log.SetLogConfiguration(configFile);
                // The "{0}" placeholder is filled with 42, giving the "hello 42" text checked
                // below.
                Log.AppLog.Info("hello {0}", 42);
                Log.AppLog.ErrorException("failed", new InvalidOperationException("boom"));
                // No rule covers LibLog, so this line must not reach the file.
                Log.LibLog.Info("not routed");
                // Flushing before the file is read makes sure buffered writes have reached it.
                NLog.LogManager.Flush();

                // GetLogFilePath returns the file names of the targets serving a logger: one for
                // AppLog, none for LibLog.
                Assert.Equal(new[] { logFile }, Log.GetLogFilePath(Log.AppLog));
                Assert.Empty(Log.GetLogFilePath(Log.LibLog));
                var text = File.ReadAllText(logFile);
                Assert.Contains("AppLog|hello 42|", text);
                Assert.Contains("AppLog|failed|", text);
                Assert.Contains("boom", text);
                Assert.DoesNotContain("not routed", text);
            }
            finally
            {
                NLog.LogManager.Configuration = previous;
                File.Delete(configFile);
                File.Delete(logFile);
            }
        }

        [Fact]
        public void Settings_SavedValueIsReadByANewInstance_AndResetRestoresTheDefault()
        {
            var settings = new CoreTestSettings();
            // Resetting first means a value left in the user store by an earlier run cannot change
            // the starting value.
            settings.Reset();
            Assert.Equal(7, settings.Counter);

            settings.Counter = 12;
            settings.Save();
            // A fresh instance reads from the store, so seeing 12 here proves Save persisted the
            // value.
            Assert.Equal(12, new CoreTestSettings().Counter);

            settings.Counter = 13;
            // Reload replaces the unsaved 13 with the stored 12.
            settings.Reload();
            Assert.Equal(12, settings.Counter);

            // Reset also writes the default back to the store, as a new instance then sees 7.
            settings.Reset();
            Assert.Equal(7, new CoreTestSettings().Counter);
        }

        /// <summary>
        /// Marker types that exist only to be bound and resolved.
        /// </summary>
        public interface IThing { }
        public class ThingA : IThing { }
        public class ThingB : IThing { }

        [Fact]
        public void NinjectBinder_PicksTheBindingWhoseParamsMatch()
        {
            var binder = new NinjectBinder();
            // Both bindings are for IThing and differ only in the value of the parameter named
            // "Key". Get picks the binding whose value matches, and for an unmatched value (3) it
            // returns null rather than throwing.
            binder.Bind<IThing, ThingA>(new List<BindingParam> { new BindingParam("Key", 1) });
            binder.Bind<IThing, ThingB>(new List<BindingParam> { new BindingParam("Key", 2) });

            Assert.IsType<ThingB>(binder.Get<IThing>(new List<BindingParam> { new BindingParam("Key", 2) }));
            Assert.IsType<ThingA>(binder.Get<IThing>(new List<BindingParam> { new BindingParam("Key", 1) }));
            Assert.Null(binder.Get<IThing>(new List<BindingParam> { new BindingParam("Key", 3) }));
        }

        public interface IScreenA : IScreen { }
        public interface IScreenB : IScreen { }

        /// <summary>
        /// A logic class with no behaviour. LogicB derives from it, so the exact-type IsType checks
        /// tell which binding was returned.
        /// </summary>
        public class LogicA : IScreenLogic
        {
            public ScreenManager.ScreenRef Screen { get { return null; } }
            public void Initialize(Type screenType) { }
            public void Activate(object caller) { }
            public void Deactivate(object caller) { }
            public void Dispose() { }
        }

        public class LogicB : LogicA { }

        [Fact]
        public void DefaultConfig_GivesTheLogicBoundToEachScreenType()
        {
            IConfig config = new DefaultConfig(new object[0]);
            // Each logic is keyed by a screen interface. Lookup works through the generic form and
            // through a Type argument alike.
            config.BindLogic<IScreenLogic, LogicA, IScreenA>();
            config.BindLogic<IScreenLogic, LogicB, IScreenB>();

            Assert.IsType<LogicB>(config.GetLogic<IScreenB>());
            Assert.IsType<LogicA>(config.GetLogic(typeof(IScreenA)));
            // Checks the default tool address and that no database instance is configured by
            // default.
            Assert.Equal(0xF9, config.ToolAddress);
            Assert.Null(config.CreateDatabaseInstance());
        }

        /// <summary>
        /// A container that counts SuspendDrawing and ResumeDrawing calls in Suspended. Zero means
        /// every suspend was matched by a resume.
        /// </summary>
        public class CountingContainer : IScreenContainerCtrl
        {
            /// <summary>
            /// Defaults to the default category, which is where screens registered with
            /// DEFAULT_CATEGORY are placed.
            /// </summary>
            public string Category { get; set; } = ScreenManager.DEFAULT_CATEGORY;
            public int Suspended;
            private readonly List<IScreen> _screens = new List<IScreen>();
            public void Add(IScreen screen) { _screens.Add(screen); }
            public void Remove(IScreen screen) { _screens.Remove(screen); }
            public void RemoveAll() { _screens.Clear(); }
            public bool Contains(IScreen screen) { return _screens.Contains(screen); }
            public void RefreshContent() { }
            public void SuspendDrawing() { Suspended++; }
            public void ResumeDrawing() { Suspended--; }
        }

        /// <summary>
        /// A minimal screen. SetEnabled is its only observable effect, and Show is virtual so
        /// FailingScreen can make it throw.
        /// </summary>
        public class PlainScreen : IScreen
        {
            public nint GUIHandle { get { return 0; } }
            public ScreenManager Manager { get; set; }
            public bool AllowClose { get; set; } = true;
            public object GUIObject { get { return this; } }
            public string ScreenName { get { return GetType().Name; } }
            public IScreenLogic Logic { get { return null; } }
            public bool IsScreenEnabled { get; private set; } = true;
            public void OnScreenChanged(ScreenManager.ScreenChangedEventArgs args) { }
            public void Hide() { }
            public virtual void Show() { }
            public void Close() { }
            public void Reset() { }
            public void SetEnabled(bool enabled) { IsScreenEnabled = enabled; }
            public T GetControl<T>(string name) where T : class { return null; }
        }

        public class FailingScreen : PlainScreen
        {
            public override void Show() { throw new InvalidOperationException(); }
        }

        [Fact]
        public void ScreenManager_EnablesTheScreensShown_AndResumesDrawingWhenAScreenFailsToShow()
        {
            var main = new CountingContainer();
            // Two containers, the second in a separate "side" category, so only main receives the
            // screens registered below.
            var manager = new ScreenManager(new List<IScreenContainerCtrl> { main, new CountingContainer { Category = "side" } }, null);
            var plain = new PlainScreen();
            manager.RegisterScreen(plain, typeof(PlainScreen), "plain", false, ScreenManager.DEFAULT_CATEGORY, "plain");
            manager.RegisterScreen(new FailingScreen(), typeof(FailingScreen), "failing", false, ScreenManager.DEFAULT_CATEGORY, "failing");

            manager.ActivateScreen("plain");
            // Disabling the active screens reaches the shown screen through SetEnabled, which the
            // next check reads.
            manager.EnableActiveScreens(false);
            Assert.False(plain.IsScreenEnabled);

            // FailingScreen throws from Show during activation. The test expects ActivateScreen to
            // return without throwing and the suspend count on main to be back at 0.
            manager.ActivateScreen("failing");
            Assert.Equal(0, main.Suspended);
        }

        public interface ITestService : IService { }
        /// <summary>
        /// The only implementation registered below.
        /// </summary>
        public class TestService : ITestService { public string Name { get { return "Test"; } } }
        public class BaseCtrl { }
        public class DerivedCtrl : BaseCtrl { }

        [Fact]
        public void ServiceManager_ReturnsOneInstancePerControllerType_FallingBackToBaseTypes()
        {
            var manager = new ServiceManager();
            // Services are registered per controller type.
            manager.RegisterService<ITestService, TestService>(typeof(BaseCtrl));

            var service = manager.GetService<ITestService>(typeof(BaseCtrl));
            Assert.NotNull(service);
            // Registering the same pair again keeps the existing instance; the next check expects
            // the same object back.
            manager.RegisterService<ITestService, TestService>(typeof(BaseCtrl));
            Assert.Same(service, manager.GetService<ITestService>(typeof(BaseCtrl)));
            // DerivedCtrl has no registration of its own. The lookup falls back to its base type
            // BaseCtrl, while the unrelated type string gets null.
            Assert.Same(service, manager.GetService<ITestService>(typeof(DerivedCtrl)));
            Assert.Null(manager.GetService<ITestService>(typeof(string)));
        }

        [Fact]
        public void AppData_ReadsDescriptorsFromAnSQLiteFile()
        {
            var file = Path.Combine(Path.GetTempPath(), TempName("coredb") + ".sqlite");
            var connectionString = "Data Source=" + file + ";Version=3;";
            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                var cmd = connection.CreateCommand();
                // One row per table, linked by ids. Ecu 1 uses ComEngine 2, whose rows sit in
                // J1939Config under Id 2. Discovery and config rows point at Ecu 1, and config
                // parameter 10 is described in Parameters. Type names are stored as text.
                cmd.CommandText =
                    "create table Ecu (Id INTEGER, Name TEXT, Description TEXT, Category TEXT, ControllerDataType TEXT, ComEngineId INT, ComEngineConfig INT, ComEngineShared BOOLEAN, AutoDiscover BOOLEAN, Customer INT, Database TEXT, MonitorDisconnect BOOLEAN);" +
                    "create table ComEngine (Id INTEGER, Name TEXT, ConfigTable TEXT, EngineDataType TEXT);" +
                    "create table J1939Config (Id INTEGER, ParameterId INTEGER, ParameterValue TEXT);" +
                    "create table EcuDiscovery (Id INTEGER, EcuId INTEGER, EcuIndex INTEGER, RequestExpression TEXT, DiscoveryExpression TEXT, ControllerDescription TEXT, Param1 INT, Param2 INT, Param3 TEXT);" +
                    "create table Parameters (Id INTEGER, ParameterName TEXT, ParameterType TEXT);" +
                    "create table EcuConfig (EcudId INTEGER, EcuId INTEGER, ParameterId INTEGER, ParameterValue TEXT);" +
                    "insert into Ecu values (1, 'CTIS', 'Tire inflation', 'Chassis', 'System.String', 2, 3, 1, 0, 5, 'db', 1);" +
                    "insert into ComEngine values (2, 'J1939', 'J1939Config', 'System.Int32');" +
                    "insert into J1939Config values (2, 10, '250000');" +
                    "insert into EcuDiscovery values (4, 1, 1, null, 'return data[0] == 0x18', 'CTIS', 1, 2, 'x');" +
                    "insert into Parameters values (10, 'Baud', 'System.Int32');" +
                    "insert into EcuConfig values (1, 1, 10, '500000');";
                // A single ExecuteNonQuery runs the whole semicolon-separated batch.
                cmd.ExecuteNonQuery();
            }

            try
            {
                // AppData takes the connection string as a SecureString, so it is copied in one
                // character at a time.
                var secure = new SecureString();
                foreach (var c in connectionString)
                    secure.AppendChar(c);
                IAppData data = new AppData<SQLiteDBStore>(secure);
                // RefreshData loads the tables before any of the lookups below are made.
                data.RefreshData();

                var ecu = Assert.Single(((AppData<SQLiteDBStore>)data).EcuDescriptors);
                Assert.Equal("CTIS", ecu.Name);
                // The stored text "System.String" is resolved to a Type, and the BOOLEAN column
                // value 1 is read as true.
                Assert.Equal(typeof(string), ecu.ControllerDataType);
                Assert.Equal(2, ecu.ComEngineId);
                Assert.True(ecu.ComEngineShared);

                var engine = data.GetComEngineDescriptor(2);
                Assert.Equal("J1939Config", engine.ConfigTable);
                Assert.Equal(typeof(int), engine.ComEngineDataType);
                Assert.Equal("250000", Assert.Single(data.GetComEngineConfig(engine.ConfigTable, 2)).ParameterValue);
                // An engine id with no rows gives null, not an empty collection.
                Assert.Null(data.GetComEngineConfig(engine.ConfigTable, 99));

                var discovery = Assert.Single(data.GetDiscoveryForEcu(1));
                Assert.Equal("CTIS", discovery.ControllerDescription);
                // The ParameterType text "System.Int32" is resolved to typeof(int).
                Assert.Equal(typeof(int), data.GetParameter(10).ParameterType);
                Assert.Equal("500000", Assert.Single(data.GetEcuConfig(1)).ParameterValue);

                // Clone copies Id, IdFilter and Message. Tag, never set, stays null in the copy.
                var packet = (DataPacketDescriptor)new DataPacketDescriptor { Id = 3, IdFilter = "0xFF 0x08", Message = "0x18" }.Clone();
                Assert.Equal(new object[] { 3, "0xFF 0x08", "0x18", null }, new object[] { packet.Id, packet.IdFilter, packet.Message, packet.Tag });
            }
            finally
            {
                // Clearing the pools closes pooled connections so that the database file can be
                // deleted.
                SqliteConnection.ClearAllPools();
                File.Delete(file);
            }
        }

        [Fact]
        public void Expressions_CompileAndEvaluate_AndReportCompileErrors()
        {
            // The C# body is compiled at run time with the packet bytes as data. {0x18,0x01}
            // passes both tests, and {0x19,0x01} fails the first-byte check.
            var condition = new PacketCondExpression("return data.Length > 1 && data[0] == 0x18");
            Assert.True(condition.Invoke(new byte[] { 0x18, 0x01 }));
            Assert.False(condition.Invoke(new byte[] { 0x19, 0x01 }));

            var item = new RuntimeDataItemDescriptor(new DataItemDescriptor
            {
                ParseExpression = "return data[0] | (data[1] << 8)",
                ConversionExpression = "return data * 0.5"
            });
            // The parse expression reads little-endian: 0x02 | (0x01 << 8) = 0x0102. The
            // conversion then maps 42 to 42 * 0.5 = 21.0.
            Assert.Equal(0x0102, item.Expression.Parse(new byte[] { 0x02, 0x01 }));
            Assert.Equal(21.0, item.Expression.Convert(42));

            // The body "return x *" is incomplete, so compiling fails. The thrown exception
            // carries the compiler's error collection.
            var e = Assert.Throws<ExpressionCompilerException>(() =>
                new DynamicExpression<Func<int, int>>("return x *", "CoreTests.Generated", typeof(int), "System.Int32 x"));
            Assert.True(e.Errors.HasErrors);
        }

        [Fact]
        public void IpcQueue_CarriesEachMessageAsItsOwnTypeToAQueueOpenedByName()
        {
            var ipcName = TempName("coreipc");
            var queueName = TempName("corequeue");
            // Both queues use a 200-byte area at offset 0. The map is made MIN_SIZE bytes larger
            // than that area.
            const int size = 200;
            try
            {
                // A map made again under a used name starts afresh.
                IpcUtil.CreateNew(IpcUtil.IpcType.MemoryMap, ipcName, size + IpcQueue.MIN_SIZE).Dispose();
                // One handle creates the map and the other opens it by name. Queues built with the
                // same queue name over the same offset act as the two ends of one queue.
                using (var created = IpcUtil.CreateNew(IpcUtil.IpcType.MemoryMap, ipcName, size + IpcQueue.MIN_SIZE))
                using (var opened = IpcUtil.Open(IpcUtil.IpcType.MemoryMap, ipcName))
                {
                    var writer = new IpcQueue<SimServerMessage>(queueName, created, 0, size, true);
                    var reader = new IpcQueue<SimServerMessage>(queueName, opened, 0, size, true);

                    // Several rounds, so records wrap around the end of the ring.
                    for (int i = 0; i < 5; i++)
                    {
                        writer.Enqueue(new SimServerLoadAppMessage { AppName = "App" + i, ClientId = i }, 100);
                        // Dequeue returns the concrete message type that was enqueued, not just
                        // the base SimServerMessage.
                        var message = Assert.IsType<SimServerLoadAppMessage>(reader.Dequeue(100));
                        Assert.Equal("App" + i, message.AppName);
                        Assert.Equal(i, message.ClientId);
                    }

                    // Either end may enqueue, so the reader can send a message back to the writer.
                    reader.Enqueue(new SimServerInitMessage(), 100);
                    Assert.IsType<SimServerInitMessage>(writer.Dequeue(100));

                    // With nothing queued, Dequeue gives null once its timeout passes.
                    Assert.Null(reader.Dequeue(10));
                    // One message with a 20-character name fits in the 200-byte area but a second
                    // does not. With no reader draining, the second Enqueue ends in
                    // TimeoutException.
                    writer.Enqueue(new SimServerLoadAppMessage { AppName = new string('x', 20) }, 100);
                    Assert.Throws<TimeoutException>(() => writer.Enqueue(new SimServerLoadAppMessage { AppName = new string('y', 20) }, 10));

                    // Each read and write maps a view of the file only while it runs.
                    var mapFile = Path.Combine(Path.GetTempPath(), ipcName);
                    // /proc/self/maps lists the process's mapped regions. No line may end with the
                    // map's file path once the operations are done.
                    Assert.DoesNotContain(File.ReadAllLines("/proc/self/maps"), l => l.EndsWith(mapFile));
                }
            }
            finally
            {
                // Deletes the map's backing file in the temp folder and the lock file named after
                // the queue.
                File.Delete(Path.Combine(Path.GetTempPath(), ipcName));
                File.Delete(Path.Combine(Path.GetTempPath(), queueName + ".lock"));
            }
        }

        public static class StaticInitSeen
        {
            /// <summary>
            /// Set only by StaticInitMarker's static constructor, so it shows whether that
            /// constructor has run.
            /// </summary>
            public static bool Ran;
        }

        [AlbeRixStaticInit]
        public class StaticInitMarker
        {
            static StaticInitMarker()
            {
                StaticInitSeen.Ran = true;
            }
        }

        [Fact]
        public void Module_RunsTheStaticConstructorsOfStaticInitClasses()
        {
            // Nothing else touches StaticInitMarker, so the flag is still false until OnLoad scans
            // the assembly for the attribute and runs the static constructor.
            Assert.False(StaticInitSeen.Ran);
            PRIVIVAN.AlbeRix.IModule module = new PRIVIVAN.AlbeRix.Module();
            module.OnLoad(typeof(CoreTests).Assembly);
            Assert.True(StaticInitSeen.Ran);
        }

        [Fact]
        public void Lock_IsReentrantOnItsThreadAndExcludesOthers()
        {
            var theLock = new Lock();
            // Acquire returns a disposable handle. The same thread takes the lock twice without
            // blocking.
            var outer = theLock.Acquire();
            var inner = theLock.Acquire();
            // Runs on another thread and blocks until the lock is fully released.
            var other = Task.Run(() => { using (theLock.Acquire()) { } });

            inner.Dispose();
            // Releasing only the inner hold keeps the lock held, so the other thread is still
            // blocked after 100 ms.
            Assert.False(other.Wait(100));
            outer.Dispose();
            // Once the outer hold is released, the other thread gets the lock and finishes.
            Assert.True(other.Wait(5000));
        }

        [Fact]
        public void Helpers_ParseAndFormatAsTheCallersExpect()
        {
            ulong value;
            // Hex digits are case-insensitive, so "1aF" parses to 0x1AF.
            Assert.True(Numbers.TryParse("1aF", 16, out value));
            Assert.Equal(0x1AFUL, value);
            Assert.False(Numbers.TryParse("", 16, out value));
            Assert.False(Numbers.TryParse("12G", 16, out value));
            // An empty string and the non-digit 'G' fail. "1" followed by 16 zeros is 16^16 =
            // 2^64, one past ulong.MaxValue, so the overflow also returns false.
            Assert.False(Numbers.TryParse("1" + new string('0', 16), 16, out value));

            // Parses space-separated "0x"-prefixed tokens, and an empty string gives no bytes.
            // ToHexString writes upper-case pairs with no prefix, separated by spaces.
            Assert.Equal(new byte[] { 0x18, 0xFE, 0x00 }, "0x18 0xFE 0x00".FromHexString());
            Assert.Empty("".FromHexString());
            Assert.Equal("18 FE 00", new byte[] { 0x18, 0xFE, 0x00 }.ToHexString());

            var bytes = new byte[16];
            // Writes the string starting at index 2. Reading back from the same index must return
            // the same text and report the same byte count, which must also equal GetByteCount.
            int written = ByteEncoding.ToBytes("héllo", bytes, 2);
            int read;
            Assert.Equal("héllo", ByteEncoding.ToString(bytes, 2, out read));
            Assert.Equal(written, read);
            Assert.Equal(ByteEncoding.GetByteCount("héllo"), written);

            // A member with an AlbeRixName attribute yields that name, and a member without one
            // yields null.
            Assert.Equal("Named", Reflect.GetDisplayNameEnum(Shown.Named));
            Assert.Null(Reflect.GetDisplayNameEnum(Shown.Plain));
        }

        public enum Shown { [AlbeRixName("Named")] Named, Plain }

        [Fact]
        public void Crc32_GivesTheStandardCheckValues_FromAnyStartIndex()
        {
            // The "xx" prefix lets the start index of 2 skip it, leaving the nine check bytes. The
            // first call gives no length and reads to the end of the array, which is 9 bytes here.
            var data = System.Text.Encoding.ASCII.GetBytes("xx123456789");
            // CRC-32/MPEG-2 (normal table) and CRC-32 (reversed table, final inversion by the caller)
            Assert.Equal(0x0376E6E7u, new PRIVIVAN.AlbeRix.Data.CRC.Crc32().Get(data, 0xFFFFFFFF, 2));
            Assert.Equal(0xCBF43926u, ~new PRIVIVAN.AlbeRix.Data.CRC.Crc32(true).Get(data, 0xFFFFFFFF, 2, 9));
        }

        [Fact]
        public void Looper_RetriesUntilTrue_AndRethrowsTheLastFailure()
        {
            int tries = 0;
            // Loop calls the function at most 3 times and stops at the first true. Here call 1 is
            // false and call 2 is true, so it returns true with tries at 2.
            Assert.True(Looper.Loop(3, () => ++tries == 2, 0));
            Assert.Equal(2, tries);

            tries = 0;
            // When every call is false, Loop returns false after exactly 3 calls.
            Assert.False(Looper.Loop(3, () => { tries++; return false; }, 0));
            Assert.Equal(3, tries);

            tries = 0;
            // Exceptions count as failed tries and are retried. After the second throw, the last
            // exception is passed on to the caller.
            Assert.Throws<InvalidOperationException>(() => Looper.Loop(2, () => { tries++; throw new InvalidOperationException(); }, 0));
            Assert.Equal(2, tries);
        }

        [Fact]
        public void CircularBuffer_WrapsAndDropsTheOldestWhenOverflowIsAllowed()
        {
            // Trace with capacity 4: putting 1,2,3 and taking 2 leaves [3]. Putting 4,5,6 from the
            // slice fills it to [3,4,5,6]. Putting 7 then drops the oldest value, 3, giving
            // [4,5,6,7].
            var buffer = new CircularBuffer<byte>(4, true);
            buffer.Put(new byte[] { 1, 2, 3 });
            var output = new byte[4];
            Assert.Equal(2, buffer.Get(output, 0, 2));
            buffer.Put(new byte[] { 9, 4, 5, 6, 9 }, 1, 3);
            Assert.Equal(4, buffer.Size);
            buffer.Put(new byte[] { 7 });
            // Asking for up to 10 items returns only the 4 that are held.
            Assert.Equal(4, buffer.Get(output, 0, 10));
            Assert.Equal(new byte[] { 4, 5, 6, 7 }, output);

            // Without overflow, putting 3 items into a buffer of capacity 2 throws instead of
            // dropping data.
            var strict = new CircularBuffer<byte>(2, false);
            Assert.Throws<InvalidOperationException>(() => strict.Put(new byte[3]));
        }

        [Fact]
        public void InvokeAll_CallsEveryHandlerAndReportsEachFailure()
        {
            var called = new List<int>();
            var errors = new List<Exception>();
            // A multicast delegate of three handlers, the middle one throwing.
            Action<int> handlers = i => called.Add(i);
            handlers += i => { throw new InvalidOperationException(); };
            handlers += i => called.Add(i * 10);

            // InvokeAll passes each exception to errors.Add and carries on, so the third handler
            // still runs and called ends as {3, 30}.
            handlers.InvokeAll(errors.Add, 3);

            Assert.Equal(new[] { 3, 30 }, called);
            Assert.IsType<InvalidOperationException>(Assert.Single(errors));
        }
    }
}
