/*
 * Runs three round trips in turn and prints each result. It writes a registry value under a
 * component and key name, then reads it back with its response code. It runs an echo through the
 * command helper and prints the trimmed output with the exit code. It loads the watermark
 * settings, changes their text, saves them, and reloads them.
 */
using SOLRAZO.Platform.RegistryHelper;
using SOLRAZO.Platform.RegistryHelper.Models;
using SOLRAZO.Platform.ServiceHelper;
using System;
using WatermarkHelper;

namespace Example
{
    /// <summary>
    /// Round trips through the three libraries: a registry value, a command and the watermark settings
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            WinRegHelper.Instance.SaveRegistryData(new SaveRegistryRequest { ComponentName = "Example", KeyName = "Greeting", Value = "Hello" });
            var value = WinRegHelper.Instance.GetRegistryData(new RegistryRequest { ComponentName = "Example", KeyName = "Greeting" });
            Console.WriteLine("Registry value read back: " + value.Value + " (response code " + value.ResponseCode + ")");

            var command = CommandExecutionHelper.ExecuteCMDCommand("echo Hello from cmd.exe");
            Console.WriteLine("Command output: " + command.Output.Trim() + " (exit code " + command.ExitCode + ")");

            var helper = new Helper();
            var settings = helper.ReadSettingFromFile();
            settings.TextInfo.WatermarkText = "Example watermark";
            helper.WriteSettingInFile(settings);
            // The file is read again instead of reusing settings, so the printed text comes from a
            // fresh read after the write, not from the object changed in memory.
            Console.WriteLine("Watermark text read back: " + helper.ReadSettingFromFile().TextInfo.WatermarkText + " (from " + Helper.GetConfigFilePath + ")");
        }
    }
}
