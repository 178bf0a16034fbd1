namespace Lanrafen.Trek.Providers.MySql.Scripting;

sealed record MySqlColumn(string Name, string Definition)
{
    /// <summary>Everything after the column name in the definition.</summary>
    public string Rest => Definition[(MySqlModel.Q(Name).Length + 1)..];
}

sealed record MySqlIndex(string Name, string Definition)
{
    /// <summary>
    /// MySQL always names the primary key index PRIMARY.
    /// </summary>
    public bool Primary => Name == "PRIMARY";
}
