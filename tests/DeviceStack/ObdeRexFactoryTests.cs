/*
 * Drives ObdeRexFactory end to end over simulated USB devices. The constructor writes a two-entry
 * device list (a base and a headset whose last field names the base as its parent), points
 * FENLARIO_SIMULATED_DEVICES at it, and initializes the factory with an inline parameter XML and a
 * settings path. Because xUnit builds a new instance for each test, every test gets a freshly
 * initialized factory, and Dispose tears it down and restores the variable. Tests create device
 * objects by path, then read and write parameters or inject events and attach/remove through
 * PelleNex.GNDeviceInterface. They assert what the factory reports back.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using DeviceApi;
using ObdeRex;
using Xunit;

namespace Fenlario.Tests.DeviceStack
{
    /// <summary>
    /// The old device layer end to end: ObdeRexFactory, PelleNex and the simulated USB headsets,
    /// on a device list and a DeviceParameters.xml written here. The collection is the one of the
    /// other tests that set FENLARIO_SIMULATED_DEVICES, so they never overlap.
    /// </summary>
    [Collection("GnpStack")]
    public class ObdeRexFactoryTests : IDisposable
    {
        /// <summary>
        /// The headset path extends the base path; the list ties the headset to the base through
        /// its parent field.
        /// </summary>
        private const string BasePath = @"\\?\hid#vid_0b0e&pid_a001#devicestack";
        private const string HeadsetPath = BasePath + "&headset";
        /// <summary>
        /// Ids matching the XML. 5199 is declared globally but absent from the device's parameter
        /// list, so the device does not support it.
        /// </summary>
        private const int MuteTone = 5100, RingLevel = 5101, NotOnDevice = 5199;

        /// <summary>
        /// Static, so every test in the class run shares one folder; the Guid keeps it apart from
        /// other runs.
        /// </summary>
        private static readonly string folder = Path.Combine(Path.GetTempPath(), "fenlario-devicestack-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The global parameter list gives each id a name, type and access. The device section maps
        /// names to read, write and event commands by main and sub command. RING_LEVEL's toPC event
        /// on 0x10/0x02 is what the event test triggers, and the child section gives the headset
        /// its name and a read-only MUTE_TONE.
        /// </summary>
        private static readonly XDocument parameters = XDocument.Parse(@"<deviceParameters formatVersion='1' fileVersion='1.0'>
  <parameters>
    <parameter id='4' name='FIRMWARE_VERSION'><datatype>string</datatype><access>ReadOnly</access></parameter>
    <parameter id='5' name='DEVICE_TYPE'><datatype>binary</datatype><access>ReadOnly</access></parameter>
    <parameter id='6' name='DEVICE_NAME'><datatype>string</datatype><access>ReadOnly</access></parameter>
    <parameter id='7' name='ATTACH_EVENT'><datatype>void</datatype><access>WriteOnly</access></parameter>
    <parameter id='8' name='DETACH_EVENT'><datatype>void</datatype><access>WriteOnly</access></parameter>
    <parameter id='5100' name='MUTE_TONE'><datatype>bool</datatype><access>ReadWrite</access></parameter>
    <parameter id='5101' name='RING_LEVEL'><datatype>int</datatype><access>ReadWrite</access></parameter>
    <parameter id='5199' name='NOT_ON_DEVICE'><datatype>int</datatype><access>ReadWrite</access></parameter>
  </parameters>
  <devices>
    <device vendorId='0x0B0E' productId='DRANOZAA001' productSubId='0xFF00'><overrideName>false</overrideName><parameters>
      <parameter name='FIRMWARE_VERSION'><deviceDatatype>asciiStringZeroTerminated</deviceDatatype>
        <gnpCommand attribute='read' mainCmd='0x02' subCmd='0x03' type='asciiStringZeroTerminated' lengthField='0x06' dataStart='0x07'/></parameter>
      <parameter name='DEVICE_TYPE'><deviceDatatype>byteArray</deviceDatatype>
        <gnpCommand attribute='read' mainCmd='0x02' subCmd='0x02' type='byteArray' lengthField='0x06' dataStart='0x07'/></parameter>
      <parameter name='DEVICE_NAME'><deviceDatatype>asciiStringZeroTerminated</deviceDatatype>
        <gnpCommand attribute='read' mainCmd='0x02' subCmd='0x01' type='asciiStringZeroTerminated' lengthField='0x06' dataStart='0x07'/></parameter>
      <parameter name='ATTACH_EVENT'><deviceDatatype>void</deviceDatatype>
        <gnpCommand attribute='event' mainCmd='0x02' subCmd='0x04' type='void'/>
        <gnpCommand attribute='event' mainCmd='0x02' subCmd='0x04' type='byte' dataStart='0x06' toPC='true'/></parameter>
      <parameter name='DETACH_EVENT'><deviceDatatype>void</deviceDatatype>
        <gnpCommand attribute='event' mainCmd='0x02' subCmd='0x05' type='void'/>
        <gnpCommand attribute='event' mainCmd='0x02' subCmd='0x05' type='byte' dataStart='0x06' toPC='true'/></parameter>
      <parameter name='MUTE_TONE'><deviceDatatype>bool</deviceDatatype>
        <gnpCommand attribute='read' mainCmd='0x10' subCmd='0x01' type='bool' dataStart='0x06'/>
        <gnpCommand attribute='write' mainCmd='0x10' subCmd='0x01' type='bool' dataStart='0x06'/></parameter>
      <parameter name='RING_LEVEL'><deviceDatatype>int32</deviceDatatype><defaultValue>0</defaultValue>
        <gnpCommand attribute='read' mainCmd='0x10' subCmd='0x02' type='int32' dataStart='0x06'/>
        <gnpCommand attribute='write' mainCmd='0x10' subCmd='0x02' type='int32' dataStart='0x06'/>
        <gnpCommand attribute='event' mainCmd='0x10' subCmd='0x02' type='int32' dataStart='0x06' toPC='true'/></parameter>
    </parameters></device>
    <childDevice productId='DRANOZAA002' productTypeId='A002'><productName>Test Headset</productName><parameters>
      <parameter name='MUTE_TONE'><deviceDatatype>bool</deviceDatatype>
        <gnpCommand attribute='read' mainCmd='0x10' subCmd='0x01' type='bool' dataStart='0x06'/></parameter>
    </parameters></childDevice>
  </devices>
</deviceParameters>");

        /// <summary>
        /// Created per test instance and initialized in the constructor before any test uses it.
        /// </summary>
        private readonly ObdeRexFactory factory = new ObdeRexFactory();

        private readonly string previousList = Environment.GetEnvironmentVariable("FENLARIO_SIMULATED_DEVICES");

        public ObdeRexFactoryTests()
        {
            Directory.CreateDirectory(folder);
            string list = Path.Combine(folder, "devices.txt");
            // The headset line's extra final field is the base path, which makes it a child of the
            // base and not a standalone device.
            File.WriteAllText(list,
                BasePath + " | 0B0E | A001 | FF00 | DeviceStack Base | 1.52 | A001SERIAL\n" +
                HeadsetPath + " | 0B0E | A002 | FF00 | DeviceStack Headset | 2.10 | A002SERIAL | " + BasePath + "\n");
            Environment.SetEnvironmentVariable("FENLARIO_SIMULATED_DEVICES", list);
            // The settings folder does not exist yet: Initialize creates it.
            factory.Initialize(parameters, Path.Combine(folder, "Vendor", "Direct", "Test_DeviceSettings.xml"));
        }

        public void Dispose()
        {
            factory.Dispose();
            Environment.SetEnvironmentVariable("FENLARIO_SIMULATED_DEVICES", previousList);
        }

        [Fact]
        public void CreateInstance_describes_the_simulated_device()
        {
            // Name, product id, firmware and serial come from the base's list line, for example
            // "A001" as 0xA001 and "1.52" as Version(1, 52).
            using (var device = factory.CreateInstance(BasePath))
            {
                Assert.Equal("DeviceStack Base", device.Name);
                Assert.Equal(0xA001, device.ProductId);
                Assert.Equal(new Version(1, 52), device.FirmwareVersion);
                Assert.Equal("A001SERIAL", device.SerialNumber);
                Assert.True(device.IsParameterSupported(MuteTone));
                Assert.False(device.IsParameterSupported(NotOnDevice));
            }

            // A path missing from the list yields null rather than a device.
            Assert.Null(factory.CreateInstance(@"\\?\hid#vid_0b0e&pid_ffff#absent"));
        }

        [Fact]
        public void A_written_parameter_is_read_back_from_the_device()
        {
            // Values are written through one instance and read through a second, so they must be
            // held by the simulated device, not by the object.
            using (var device = factory.CreateInstance(BasePath))
            {
                device.SetParameter(MuteTone, true);
                device.SetParameter(RingLevel, 7);
            }

            using (var device = factory.CreateInstance(BasePath))
            {
                Assert.True(device.GetBooleanParameter(MuteTone));
                Assert.Equal(7, device.GetIntegerParameter(RingLevel));
                // Writing false and reading it straight back shows the read goes to the device,
                // not to a cached first value.
                device.SetParameter(MuteTone, false);
                Assert.False(device.GetBooleanParameter(MuteTone));
            }
        }

        [Fact]
        public void A_parameter_the_device_lacks_is_unsupported()
        {
            using (var device = factory.CreateInstance(BasePath))
            {
                // Both the get and the set of an unsupported id throw.
                Assert.Throws<DeviceApi.UnsupportedParameterException>(() => device.GetIntegerParameter(NotOnDevice));
                Assert.Throws<DeviceApi.UnsupportedParameterException>(() => device.SetParameter(NotOnDevice, 1));
            }
        }

        [Fact]
        public void A_device_event_raises_ParameterValueChanged()
        {
            using (var device = factory.CreateInstance(BasePath))
            using (var changed = new ManualResetEventSlim())
            {
                object value = null;
                // Other events may also arrive, so the handler reacts only to RING_LEVEL with the
                // boxed int 42 and records the parameter name.
                device.ParameterValueChanged += (sender, id, name, newValue) =>
                {
                    if (id == RingLevel && Equals(newValue, 42))
                    {
                        value = name;
                        changed.Set();
                    }
                };
                // Raises the event command 0x10/0x02 with value 42 on the base's path, which the
                // XML maps to RING_LEVEL.
                Assert.True(PelleNex.GNDeviceInterface.SendEvent(BasePath, 0x10, 0x02, 42, 0, 0, 0));
                Assert.True(changed.Wait(5000));
                Assert.Equal("RING_LEVEL", value);
                // The event value is also what a later read returns.
                Assert.Equal(42, device.GetIntegerParameter(RingLevel));
            }
        }

        [Fact]
        public void A_headset_attaching_behind_the_base_raises_ChildDeviceAttached()
        {
            // The headset is already in the list behind the base, so the first attach event
            // arrives on its own after creation.
            using (var device = factory.CreateInstance(BasePath))
            using (var attached = new SemaphoreSlim(0))
            using (var detached = new SemaphoreSlim(0))
            {
                IChildDevice child = null;
                device.ChildDeviceAttached += (parent, headset) => { child = headset; attached.Release(); };
                device.ChildDeviceDetached += (parent, headset) => detached.Release();
                Assert.True(attached.Wait(5000));

                // Removing and re-attaching the headset must raise detach, then attach again.
                Assert.True(PelleNex.GNDeviceInterface.Remove(HeadsetPath));
                Assert.True(detached.Wait(5000));
                // Cleared so the assertions below see the object from the second attach.
                child = null;
                Assert.True(PelleNex.GNDeviceInterface.Attach(HeadsetPath));
                Assert.True(attached.Wait(5000));

                // The name comes from the XML's childDevice productName, not from the list line;
                // product id and firmware come from the list.
                Assert.Equal("Test Headset", child.Name);
                Assert.Equal(0xA002, child.ProductId);
                Assert.Equal(new Version(2, 10), child.FirmwareVersion);
                Assert.Equal(4, child.Address);
            }
        }
    }
}
