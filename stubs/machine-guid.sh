#!/usr/bin/env bash
# Stand-in for Windows' machine identity: Windows writes HKLM\SOFTWARE\Microsoft\Cryptography
# MachineGuid at install, Mono's registry (/etc/mono/registry) has no such value. This writes it,
# from /etc/machine-id, when it is absent, so Platform.MachineId reads it as it would on Windows.
# Run as root (the registry's LocalMachine hive lives under /etc).
set -eu
csharp -e '
var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography");
if (key.GetValue("MachineGuid") == null)
  key.SetValue("MachineGuid", System.Guid.ParseExact(System.IO.File.ReadAllText("/etc/machine-id").Trim(), "N").ToString("D"));
print(key.GetValue("MachineGuid"));'
