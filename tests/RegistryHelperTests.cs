using SOLRAZO.Platform.RegistryHelper;
using SOLRAZO.Platform.RegistryHelper.Models;
using System.Collections.Generic;
using Xunit;

namespace Security.Tests
{
    public class RegistryHelperTests
    {
        /// <summary>
        /// Values here are addressed by component and key name. The BasePath values are addressed
        /// by full key path.
        /// </summary>
        private const string Component = "SecurityTests";
        private const string BasePath = "SOFTWARE\\Welnetor\\SecurityTestsBase";

        [Fact]
        public void SavedValueIsReadBackAndDeleted()
        {
            var save = WinRegHelper.Instance.SaveRegistryData(new SaveRegistryRequest { ComponentName = Component, KeyName = "Value", Value = "first" });
            var read = WinRegHelper.Instance.GetRegistryData(new RegistryRequest { ComponentName = Component, KeyName = "Value" });

            Assert.Equal(0, save.ResponseCode);
            Assert.Equal(0, read.ResponseCode);
            Assert.Equal("first", read.Value);

            var delete = WinRegHelper.Instance.DeleteRegistryValue(new RegistryRequest { ComponentName = Component, KeyName = "Value" });
            var missing = WinRegHelper.Instance.GetRegistryData(new RegistryRequest { ComponentName = Component, KeyName = "Value" });

            Assert.Equal(0, delete.ResponseCode);
            // A read after the delete answers -1 with a null Value.
            Assert.Equal(-1, missing.ResponseCode);
            Assert.Null(missing.Value);
            // Deleting a value that is already gone is a failure, not a no-op.
            Assert.Equal(-1, WinRegHelper.Instance.DeleteRegistryValue(new RegistryRequest { ComponentName = Component, KeyName = "Value" }).ResponseCode);
        }

        [Fact]
        public void ReadOrResetWritesTheDefaultOnlyWhenTheValueIsMissing()
        {
            // This removes any value left from an earlier run, so the first ReadOrResetRegistry
            // finds it missing.
            WinRegHelper.Instance.DeleteRegistryValue(new RegistryRequest { ComponentName = Component, KeyName = "Reset" });

            // The first call writes the default and returns it. After a save, the same call
            // returns the stored value and leaves it alone.
            var reset = WinRegHelper.Instance.ReadOrResetRegistry(new GetRegistryRequest { ComponentName = Component, KeyName = "Reset", DefaultValue = "default" });
            var stored = WinRegHelper.Instance.GetRegistryData(new RegistryRequest { ComponentName = Component, KeyName = "Reset" });
            WinRegHelper.Instance.SaveRegistryData(new SaveRegistryRequest { ComponentName = Component, KeyName = "Reset", Value = "kept" });
            var kept = WinRegHelper.Instance.ReadOrResetRegistry(new GetRegistryRequest { ComponentName = Component, KeyName = "Reset", DefaultValue = "default" });

            Assert.Equal(0, reset.ResponseCode);
            Assert.Equal("default", reset.Value);
            Assert.Equal("default", stored.Value);
            Assert.Equal("kept", kept.Value);
        }

        [Fact]
        public void MultiStringRoundTrips()
        {
            var values = new List<string> { "one", "two", "three" };
            var save = WinRegHelper.Instance.SaveRegistryDataMultiString(new SaveRegistryMultiStringRequest { ComponentName = Component, KeyName = "List", Values = values });
            var read = WinRegHelper.Instance.GetRegistryDataMultiString(new GetRegistryMultiStringRequest { ComponentName = Component, KeyName = "List" });
            // A name that was never saved answers -1.
            var missing = WinRegHelper.Instance.GetRegistryDataMultiString(new GetRegistryMultiStringRequest { ComponentName = Component, KeyName = "NoList" });

            Assert.Equal(0, save.ResponseCode);
            Assert.Equal(values, read.Values);
            Assert.Equal(-1, missing.ResponseCode);
        }

        [Fact]
        public void BaseRegistryValuesAreSavedReadAndDeleted()
        {
            WinRegHelper.Instance.SaveBaseRegistry(new SaveBaseRegistry { KeyPath = BasePath, KeyName = "Text", Value = "text" });
            // The DWORD comes back from ReadBaseRegistry as its decimal text, "42".
            WinRegHelper.Instance.SaveBaseRegistryDWord(new SaveBaseRegistryDWord { KeyPath = BasePath, KeyName = "Number", Value = 42 });
            // Deleting the value first makes ReadOrResetBaseRegistry return the default. The
            // result of this delete is not checked, since the value may not exist.
            WinRegHelper.Instance.DeleteBaseRegistry(new ReadBaseRegistry { KeyPath = BasePath, KeyName = "Reset" });

            Assert.Equal("text", WinRegHelper.Instance.ReadBaseRegistry(new ReadBaseRegistry { KeyPath = BasePath, KeyName = "Text" }).Value);
            Assert.Equal("42", WinRegHelper.Instance.ReadBaseRegistry(new ReadBaseRegistry { KeyPath = BasePath, KeyName = "Number" }).Value);
            // A single string value reads back as a one-element list.
            Assert.Equal(new List<string> { "text" }, WinRegHelper.Instance.GetBaseRegistryValuesList(new ReadBaseRegistry { KeyPath = BasePath, KeyName = "Text" }).Values);
            Assert.Equal("reset", WinRegHelper.Instance.ReadOrResetBaseRegistry(new GetBaseRegistryRequest { KeyPath = BasePath, KeyName = "Reset", DefaultValue = "reset" }).Value);

            Assert.Equal(0, WinRegHelper.Instance.DeleteBaseRegistry(new ReadBaseRegistry { KeyPath = BasePath, KeyName = "Text" }).ResponseCode);
            Assert.Equal(-1, WinRegHelper.Instance.ReadBaseRegistry(new ReadBaseRegistry { KeyPath = BasePath, KeyName = "Text" }).ResponseCode);
        }

        [Fact]
        public void MissingKeyAndBadRequestsAnswerFailureWithoutThrowing()
        {
            // A missing key, a null request and a null value all answer -1 instead of throwing.
            // The missing key also puts "not found" in the message.
            var missingKey = WinRegHelper.Instance.ReadBaseRegistry(new ReadBaseRegistry { KeyPath = "SOFTWARE\\Welnetor\\NoSuchKey", KeyName = "Value" });
            var nullRequest = WinRegHelper.Instance.GetRegistryData(null);
            var nullValue = WinRegHelper.Instance.SaveRegistryData(new SaveRegistryRequest { ComponentName = Component, KeyName = "Null", Value = null });

            Assert.Equal(-1, missingKey.ResponseCode);
            Assert.Contains("not found", missingKey.ResponseMessage);
            Assert.Equal(-1, nullRequest.ResponseCode);
            Assert.Equal(-1, nullValue.ResponseCode);
        }
    }
}
