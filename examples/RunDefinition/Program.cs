// Runs definition.json on two small in-memory tables and prints the target table.
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Serialization;
using Calsafen.ETL.Lib.Ng;
using Calsafen.ETL.Lib.Ng.DatabaseContexts;

var customers = new EtlDataTable("Customers");
customers.Columns.Add("CustomerId", typeof(long));
customers.Columns.Add("Name", typeof(string));
foreach (var (id, name) in new[] { (1L, "Ann"), (2L, "Bob") })
{
    var row = customers.NewRow();
    row["CustomerId"] = id;
    row["Name"] = name;
    customers.Rows.Add(row);
}

var orders = new EtlDataTable("Orders");
orders.Columns.Add("CustomerId", typeof(long));
orders.Columns.Add("Total", typeof(long));
foreach (var (id, total) in new[] { (1L, 25L), (1L, 5L), (2L, 12L) })
{
    var row = orders.NewRow();
    row["CustomerId"] = id;
    row["Total"] = total;
    orders.Rows.Add(row);
}

// definition.json is read from the output directory, so it has to be copied there beside the
// program.
var definition = await new EtlSerializer().DeserializeAsync(Path.Combine(AppContext.BaseDirectory, "definition.json"));
var targets = new EtlDataTableCollection();
// The sources are the two tables above; loaded tables land in the empty targets collection.
var etl = EtlFactory.Create(new EtlDataTableCollectionContext([customers, orders]), new EtlDataTableCollectionContext(targets), definition);
await etl.ExtractAsync();
await etl.TransformAsync();
await etl.LoadAsync();
await etl.CleanupAsync();

// The ! only quiets the compiler; if the definition writes no BigOrders table, .Rows throws
// NullReferenceException.
foreach (var row in targets["BigOrders"]!.Rows)
{
    Console.WriteLine($"{row["Customer"]}\t{row["Total"]}");
}
