namespace NationalInstruments.Internal
{
   internal class NIAssemblyInfo
   {
      // Version is taken from the AssemblyVersion
      public const string Version = "23.5.1.0";
      // ReadableFileVersion is taken from the ReadableFileVersion string, it should have the format MM.mmpp(fK)
      // it needs to be updated when the AssemblyVersion is updated
      public const string ReadableFileVersion = "23.5.1f35";
      // FileVersion is taken from the AssemblyFileVersion
      public const string FileVersion = "23.5.1.49187";
   }
}
