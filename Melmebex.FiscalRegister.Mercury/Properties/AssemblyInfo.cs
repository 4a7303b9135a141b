using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("Melmebex.FiscalRegister.Mercury")]
[assembly: AssemblyDescription("Контроллер фискального регистратора \"Меркурий-115Ф\" для взаимодействия с API.")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("ООО \"Пример-Софт\"")]
[assembly: AssemblyProduct("Система \"ProTorg\"")]
[assembly: AssemblyCopyright("Copyright © ООО \"Пример-Софт\" 2013-2016")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]

// The following GUID is for the ID of the typelib if this project is exposed to COM
[assembly: Guid("061f89a6-0dd7-4035-bd0b-6184b38a7e47")]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
[assembly: AssemblyVersion("1.0.5.4")]
[assembly: AssemblyFileVersion("1.0.5.4")]
