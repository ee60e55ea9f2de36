using Dapper;
using DapperHelper;
using MySqlConnector;
using Xunit;

namespace Tests.DapperHelper;

// Table names are the class names: MariaDB table names are case-sensitive here.
public class Gadget
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Qty { get; set; }
}

public class DatabaseHelperTests : IDisposable
{
    public static string ConnectionString =>
        Environment.GetEnvironmentVariable("ZALNERIA_TEST_DB")
        ?? "Server=127.0.0.1;Port=3306;Database=apptest;User ID=app;Password=apppw";

    private readonly MySqlConnection conn = new(ConnectionString);

    public DatabaseHelperTests()
    {
        conn.Open();
        DatabaseHelper.Execute(conn, "DROP TABLE IF EXISTS Gadget; DROP TABLE IF EXISTS GadgetCopy;" +
            "CREATE TABLE Gadget (Id INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(50) NOT NULL, Qty INT NOT NULL);" +
            "CREATE TABLE GadgetCopy (Id INT PRIMARY KEY, Name VARCHAR(50) NOT NULL, Qty INT NOT NULL);");
    }

    public void Dispose() => conn.Dispose();

    private List<Gadget> All(string table = "Gadget") =>
        conn.GetData<Gadget>($"SELECT * FROM {table} ORDER BY Id").ToList();

    [Fact]
    public void GetData_ReturnsRowsAsType()
    {
        DatabaseHelper.Execute(conn, "INSERT INTO Gadget (Name, Qty) VALUES ('a', 1), ('b', 2)");

        var rows = conn.GetData<Gadget>("SELECT * FROM Gadget WHERE Qty > @min", new { min = 1 }).ToList();

        var row = Assert.Single(rows);
        Assert.Equal(("b", 2), (row.Name, row.Qty));
    }

    [Fact]
    public void GetListData_GivesTotalCountAndPage()
    {
        for (var i = 1; i <= 5; i++)
        {
            conn.InsertData(new Gadget { Name = "g" + i, Qty = i }, new List<string> { "Id" });
        }

        var page = conn.GetListData<Gadget>(
            "SELECT COUNT(*) FROM Gadget; SELECT * FROM Gadget ORDER BY Id LIMIT @skip, @take",
            new { skip = 2, take = 2 });

        Assert.Equal(5, page.TotalCount);
        Assert.Equal(new[] { "g3", "g4" }, page.Data!.Select(g => g.Name));
    }

    [Fact]
    public void InsertData_ByType_ByTable_List_AndIgnoredDuplicate()
    {
        Assert.Equal(1, conn.InsertData(new Gadget { Id = 99, Name = "one", Qty = 1 }, new List<string> { "Id" }));
        Assert.NotEqual(99, All().Single().Id);

        Assert.Equal(1, conn.InsertData(new Gadget { Id = 7, Name = "copy", Qty = 3 }, "GadgetCopy"));
        Assert.Equal(7, All("GadgetCopy").Single().Id);

        var list = new List<Gadget> { new() { Name = "x", Qty = 1 }, new() { Name = "y", Qty = 2 } };
        Assert.Equal(2, conn.InsertData(list, new List<string> { "Id" }));
        Assert.Equal(new[] { "one", "x", "y" }, All().Select(g => g.Name));

        var withDuplicate = new List<Gadget> { new() { Id = 7, Name = "dup", Qty = 0 }, new() { Id = 8, Name = "new", Qty = 0 } };
        Assert.Equal(1, conn.InsertData(withDuplicate, "GadgetCopy", ignore: true));
        Assert.Equal(new[] { "copy", "new" }, All("GadgetCopy").Select(g => g.Name));
        Assert.Throws<Exception>(() => conn.InsertData(withDuplicate, "GadgetCopy"));
    }

    [Fact]
    public void UpdateData_ByType_ByTable_AndList()
    {
        conn.InsertData(new List<Gadget> { new() { Id = 1, Name = "a", Qty = 1 }, new() { Id = 2, Name = "b", Qty = 2 } });

        conn.UpdateData(new Gadget { Id = 1, Name = "A", Qty = 10 }, typeof(Gadget), "WHERE Id=@Id", new List<string> { "Id" });
        Assert.Equal(("A", 10), (All()[0].Name, All()[0].Qty));
        Assert.Equal("b", All()[1].Name);

        conn.UpdateData(new { Id = 2, Qty = 20 }, "Gadget", "WHERE Id=@Id", new List<string> { "Id" });
        Assert.Equal(("b", 20), (All()[1].Name, All()[1].Qty));

        var list = new List<Gadget> { new() { Id = 1, Name = "p", Qty = 0 }, new() { Id = 2, Name = "q", Qty = 0 } };
        Assert.Equal(2, conn.UpdateData(list, "Gadget", "WHERE Id=@Id", new List<string> { "Id" }));
        Assert.Equal(new[] { "p", "q" }, All().Select(g => g.Name));
    }

    [Fact]
    public void Execute_RunsStatementWithParameters()
    {
        var changed = DatabaseHelper.Execute(conn, "INSERT INTO Gadget (Name, Qty) VALUES (@n, @q)", new { n = "e", q = 5 });

        Assert.Equal(1, changed);
        Assert.Equal(5, conn.ExecuteScalar<int>("SELECT Qty FROM Gadget WHERE Name='e'"));
    }

    [Fact]
    public void CheckSqlInject_PassesPlainValue_RefusesInjection()
    {
        Assert.Equal("Gadget", "Gadget".CheckSqlInject());
        Assert.Equal("", "  ".CheckSqlInject());
        var ex = Assert.Throws<Exception>(() => "1 OR 1=1".CheckSqlInject());
        Assert.Equal("当前参数无法识别，已停止执行！", ex.Message);
        foreach (var text in new[] { "1\tOR\n1=1", "1/**/OR/**/1=1", "1;DROP TABLE Gadget" })
        {
            Assert.Throws<Exception>(() => text.CheckSqlInject());
        }
    }

    [Fact]
    public void Errors_ComeBackAsOwnExceptionWithDatabaseError()
    {
        var read = Assert.Throws<Exception>(() => conn.GetData<Gadget>("SELECT * FROM Missing").ToList());
        Assert.Equal("读取数据失败！", read.Message);
        Assert.IsType<MySqlException>(read.InnerException);

        var insert = Assert.Throws<Exception>(() => conn.InsertData(new Gadget(), "Missing"));
        Assert.Equal("插入数据失败！", insert.Message);
        Assert.IsType<MySqlException>(insert.InnerException);

        var update = Assert.Throws<Exception>(() => conn.UpdateData(new Gadget(), "Missing", "WHERE 1=0"));
        Assert.Equal("更新数据失败！", update.Message);

        var exec = Assert.Throws<Exception>(() => DatabaseHelper.Execute(conn, "DELETE FROM Missing"));
        Assert.Equal("操作数据失败！", exec.Message);
        Assert.IsType<MySqlException>(exec.InnerException);
    }
}
