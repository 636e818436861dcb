namespace Elbelio.Services;

/// <summary>Имя, цвет акцента и значок профиля.</summary>
public class Profile
{
    public string Name { get; set; } = "";
    /// <summary>Hex; null is no accent colour.</summary>
    public string? AccentColor { get; set; }
    /// <summary>Glyph; null is no icon.</summary>
    public string? Icon { get; set; }
}

/// <summary>Профили в настройках программы, каждый под своим токеном.</summary>
public class ProfileService
{
    string token = "";

    /// <summary>Makes the token's profile the current one; null when nothing is stored under it.</summary>
    public Profile? ByToken(string token)
    {
        this.token = token;
        var name = Preferences.Get(Key("Name"), null);
        return name == null ? null : new Profile
        {
            Name = name,
            AccentColor = Preferences.Get(Key("AccentColor"), null),
            Icon = Preferences.Get(Key("Icon"), null),
        };
    }

    /// <summary>Stores the current profile.</summary>
    public void Update(string name, string? accentHex, string? icon)
    {
        Preferences.Set(Key("Name"), name);
        Set("AccentColor", accentHex);
        Set("Icon", icon);
    }

    void Set(string name, string? value)
    {
        if (value == null) Preferences.Remove(Key(name));
        else Preferences.Set(Key(name), value);
    }

    string Key(string name) => $"Profile.{token}.{name}";
}
