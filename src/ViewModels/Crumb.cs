/*
 * Turns the vault's path to a folder into a breadcrumb list that always begins with a Home entry
 * whose Id is empty.
 */
namespace Elbelio.ViewModels;

using Elbelio.Services;

public class Crumb
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsFirst { get; init; }
    public bool IsLast { get; init; }

    public static List<Crumb> Build(VaultService vault, string? folderId)
    {
        var path = vault.PathTo(folderId);
        // Home counts as last only at the top level, when the path is empty.
        var list = new List<Crumb> { new Crumb { Id = "", Name = "Главная", IsFirst = true, IsLast = path.Count==0 } };
        for (int i = 0; i < path.Count; i++) list.Add(new Crumb { Id=path[i].Id, Name=path[i].Name, IsLast=i==path.Count-1 });
        return list;
    }
}
