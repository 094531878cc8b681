// Does the host's part on a metadata folder: opens it, prints the names and aliases, converts the
// entities to tables, indexes the references and renames one entity.
// Run: mono example/bin/Debug/net48/Example.exe example/metadata
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Table;
using VALRELIO.Studio.Extensibility.Service;
using VALRELIO.Studio.Metadata.Engine;
using VALRELIO.Studio.Metadata.Model.Converter;
using VALRELIO.Studio.Metadata.References;
using VALRELIO.Studio.Metadata.Service;

class Program
{
    class ConvertService : IStudioMetadataConvertService
    {
        public string GetProjectPrefixCode(string fullName) { return null; }
    }

    static void Main(string[] args)
    {
        // The folder comes from the first argument, or else "metadata" under the current
        // directory. GetFullPath makes it absolute, so the heading printed below shows the full
        // folder path.
        string root = Path.GetFullPath(args.Length > 0 ? args[0] : "metadata");
        // The convert service is registered before any engine work. Its GetProjectPrefixCode gives
        // null for every full name.
        StudioServiceManager.RegisterService<IStudioMetadataConvertService>(new ConvertService());
        var english = CultureInfo.GetCultureInfo("en-US");

        var engine = MetadataDesigntimeEngineFactory.GetEngine(root, new MetadataFileStorage(root, "Demo"));
        Console.WriteLine("Metadata in " + root + ":");
        foreach (var name in engine.GetFullNames().OrderBy(n => n))
        {
            // {0,-30} and {1,-9} left-align and pad the name and type columns. A longer name is
            // not cut off, so it pushes the later columns to the right. An alias that gives null
            // for en-US prints as an empty column.
            Console.WriteLine("  {0,-30} {1,-9} {2}", name, engine.GetMetadataType(name), engine.GetMetadataAlias(name).GetValue(english));
        }

        // The entities are kept in the order GetFullNames returns them, and this array is what the
        // converter gets.
        var entities = engine.GetFullNames(RootObjectType.Entity).Select(name => engine.TryGetObject(name)).ToArray();
        var tables = ModelConverterFactory.GetConverter(RootObjectType.Entity, RootObjectType.Table).Convert(engine, entities);
        Console.WriteLine("Tables from the entities:");
        // Tables are grouped by FullName and only the first of each group is printed. If the
        // converter yields Demo.Sales.Customer twice, it is listed once.
        foreach (IDataTableInfo table in tables.GroupBy(t => t.FullName).Select(g => g.First()))
        {
            Console.WriteLine("  {0}: {1}", table.FullName, string.Join(", ", table.Columns.Select(c => c.Name + " " + c.DbType)));
            // A table without a primary key prints "-" instead of a key name.
            Console.WriteLine("    key {0}; foreign keys {1}", table.PrimaryKey == null ? "-" : table.PrimaryKey.Name,
                string.Join(", ", table.ForeignKeys.Select(f => f.Name + " -> " + f.MasterTableName)));
        }

        // The reference check runs before the search below, which looks through the engine's
        // RefManager.
        engine.RefManager.CheckAllReferences(true);
        Console.WriteLine("What references Demo.Sales.Customer:");
        foreach (var wrapper in engine.RefManager.SearchInflucences("Demo.Sales.Customer"))
        {
            Console.WriteLine("  {0} ({1})", wrapper.MetadataName, wrapper.MetadataType);
        }

        var rename = new DefaultRefactorCommand(engine.RefManager,
            new MetadataDescription("Demo.Sales.Customer", RootObjectType.Entity, "/FullName", "Demo.Sales.Customer", "Demo.Sales.Client"));
        Console.WriteLine("Renaming Demo.Sales.Customer to Demo.Sales.Client changes:");
        // The preview lists each change the rename would make (item, path, old and new value)
        // before Excute applies them.
        rename.ChangePreview.PreviewChange((metadata, path, oldValue, newValue) =>
            Console.WriteLine("  {0} {1}: {2} -> {3}", metadata.FullName, path, oldValue, newValue));
        rename.Excute();
        Console.WriteLine("Done; the files are left as they are.");
    }
}
