using System.Runtime.InteropServices;

// The GUID names the single-instance mutex that Startup.Main takes.
[assembly: Guid("a5bdaf72-7902-40c0-acd6-9724d70815ea")]
