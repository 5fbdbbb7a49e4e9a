using System.Reflection;
using System.Runtime.InteropServices;

// Le informazioni generali relative ad un assembly sono controllate dal seguente 
// insieme di attributi. Per modificare le informazioni associate ad un assembly
// occorre quindi modificare i valori di questi attributi.
[assembly: AssemblyTitle("Utility.2.0")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyCompany("Northwind Group S.r.l.")]
[assembly: AssemblyProduct("DbManagementNet")]
[assembly: AssemblyCopyright("Copyright © Northwind Group S.r.l. 2025")]
[assembly: AssemblyTrademark("Northwind Group S.r.l.")]
[assembly: AssemblyCulture("")]

// Se si imposta ComVisible su false, i tipi presenti nell'assembly non saranno visibili
// ai componenti COM. Se occorre accedere ad un tipo presente in questo assembly
// da COM, impostare su true l'attributo ComVisible per tale tipo.
[assembly: ComVisible(false)]
