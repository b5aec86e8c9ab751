using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

[assembly: AssemblyCopyright("Copyright ©  2023")]
[assembly: AssemblyTrademark("")]
[assembly: Guid("666ad04f-1003-42b0-9cda-5402b3652a9c")]
[assembly: AssemblyVersion("23.5.1.0")]
[assembly: AssemblyFileVersion("23.5.1.49187")]
[assembly: TargetFramework(".NETFramework,Version=v4.6.2", FrameworkDisplayName = ".NET Framework 4.6.2")]

#pragma warning disable NI1502
[assembly: AssemblyInformationalVersion("Copyright © National Instruments 2023 (MM.mmpp-##)")]

// These strings must follow the format <Int32: build number> <Int32: readable version>
[assembly: AssemblyMetadata("BuildNumber", "32828")]
[assembly: AssemblyMetadata("ReadableFileVersion", "23.5.1f35")]

[assembly: InternalsVisibleTo("CloudConnectorTests")]
