/*
 * Gives readable names to single-character strings that draw as icons only in the font family
 * named by Font. Each value is one code unit from the Unicode Private Use Area, so ordinary fonts
 * have no glyph for it and show a placeholder instead. Choices collects forty of these constants
 * as the icons that may be picked for a secret; every other constant stays outside that set.
 */
namespace Elbelio.Models;

// Иконки встроенной гарнитуры Material Symbols Outlined.
public static class Icons
{
    /// <summary>
    /// Family name that any text element showing one of the constants below must use; with another
    /// font the code points render as fallback boxes, not icons.
    /// </summary>
    public const string Font = "Icons";

    /// <summary>
    /// As const fields these strings are inlined into every compiled caller, so editing a value
    /// reaches other assemblies only after they are rebuilt; Choices, being static readonly, is
    /// read at run time instead.
    /// </summary>
    public const string Lock = "\uE897";
    public const string LockOpen = "\uE898";
    public const string Fingerprint = "\uE90D";
    public const string Visibility = "\uE8F4";
    public const string VisibilityOff = "\uE8F5";
    /// <summary>
    /// Copy is one of eight values above U+F000, with Password, Note, Pin, Upload, Download,
    /// NoPhoto and PrivacyTip; all still sit below U+F900, so every string here has Length 1 and
    /// needs no surrogate pair.
    /// </summary>
    public const string Copy = "\uF08A";
    public const string Add = "\uE145";
    public const string Search = "\uE8B6";
    public const string Settings = "\uE8B8";
    public const string Star = "\uE838";
    public const string StarBorder = "\uE83A";
    public const string Edit = "\uE3C9";
    public const string Delete = "\uE872";
    public const string DeleteForever = "\uE92B";
    public const string Back = "\uE5C4";
    public const string Close = "\uE5CD";
    /// <summary>
    /// Key is the first entry of Choices, so it is the icon at index 0 of that array.
    /// </summary>
    public const string Key = "\uE73C";
    public const string Password = "\uF042";
    public const string VpnKey = "\uE0DA";
    public const string Dns = "\uE875";
    public const string Computer = "\uE30A";
    public const string CreditCard = "\uE870";
    public const string Wifi = "\uE63E";
    public const string Badge = "\uEA67";
    public const string Description = "\uE873";
    public const string Note = "\uF1FC";
    public const string Folder = "\uE2C7";
    public const string Refresh = "\uE5D5";
    public const string Check = "\uE5CA";
    /// <summary>
    /// More is not in Choices; a constant added here is not selectable for secrets until it is also
    /// listed there.
    /// </summary>
    public const string More = "\uE5D4";
    public const string OpenInNew = "\uE89E";
    public const string Call = "\uE0B0";
    public const string Mail = "\uE158";
    public const string Language = "\uE894";
    public const string Shield = "\uE9E0";
    public const string Backup = "\uE864";
    public const string Restore = "\uE8B3";
    public const string Undo = "\uE166";
    public const string PhonelinkLock = "\uE0DC";
    public const string QrCode = "\uEF6B";
    public const string HelpOutline = "\uE8FD";
    /// <summary>
    /// ExpandMore and ExpandLess, like ArrowUp and ArrowDown further down, are separate code
    /// points, so showing the other direction means picking the other string rather than
    /// transforming one glyph.
    /// </summary>
    public const string ExpandMore = "\uE5CF";
    public const string ExpandLess = "\uE5CE";
    public const string Palette = "\uE40A";
    public const string Category = "\uE574";
    public const string Tune = "\uE429";
    public const string Person = "\uE7FD";
    public const string Bank = "\uE84F";
    public const string Home = "\uE88A";
    public const string Work = "\uE8F9";
    public const string School = "\uE80C";
    public const string Cart = "\uE8CC";
    public const string Favorite = "\uE87D";
    public const string Cloud = "\uE2BD";
    public const string Terminal = "\uEB8E";
    public const string Router = "\uE328";
    public const string LockClock = "\uEF57";
    public const string Info = "\uE88E";
    public const string Warning = "\uE002";
    public const string Casino = "\uEB40";
    public const string Public = "\uE80B";
    public const string Phone = "\uE324";
    public const string Email = "\uE0BE";
    public const string Notes = "\uE26C";
    public const string Contacts = "\uE0BA";
    public const string Hospital = "\uE548";
    public const string Car = "\uE531";
    public const string Flight = "\uE539";
    public const string VpnLock = "\uE62F";
    public const string Storage = "\uE1DB";
    public const string Security = "\uE32A";
    public const string ChevronRight = "\uE5CC";
    public const string ShortText = "\uE261";
    public const string Subject = "\uE8D2";
    public const string Numbers = "\uEAC7";
    public const string Calendar = "\uE935";
    public const string List = "\uE896";
    public const string Link = "\uE157";
    public const string Pin = "\uF045";
    public const string Lan = "\uEB2F";
    public const string Savings = "\uE2EB";
    public const string SimCard = "\uE32B";
    public const string Game = "\uE338";
    public const string Upload = "\uF09B";
    public const string Download = "\uF090";
    public const string DarkMode = "\uE51C";
    public const string Timer = "\uE425";
    public const string PasteOff = "\uE4F8";
    public const string NoPhoto = "\uF1A8";
    public const string Label = "\uE892";
    public const string ArrowUp = "\uE5D8";
    public const string ArrowDown = "\uE5DB";
    public const string History = "\uE889";
    public const string FolderOpen = "\uE2C8";
    public const string NewFolder = "\uE2CC";
    public const string MoveFile = "\uE675";
    public const string SelectAll = "\uE162";
    /// <summary>
    /// CheckCircle, Unchecked and CheckBox at the end are three distinct strings; a checked and an
    /// unchecked look must be chosen explicitly between them.
    /// </summary>
    public const string CheckCircle = "\uE86C";
    public const string Unchecked = "\uE836";
    public const string EventBusy = "\uE615";
    public const string FormatSize = "\uE245";
    public const string PrivacyTip = "\uF0DC";
    public const string Gavel = "\uE90E";
    public const string Update = "\uE923";                                   // обновление app
    public const string CreditScore = "\uEFF1";                                  // кредитная карта
    public const string EnhancedEncryption = "\uE63F";                                 // шифрование/VPN
    public const string AssignmentInd = "\uE85E";
    public const string SettingsEthernet = "\uE8BE";
    public const string CheckBox = "\uE834";

    // Только иконки секретов.
    public static readonly string[] Choices =
    [
        Key, Password, VpnKey, Lock, Shield, Security, Dns, Computer, Terminal, Router,
        Lan, VpnLock, Storage, Cloud, CreditCard, Bank, Savings, Wifi, Badge, Description,
        Note, Mail, Language, Public, Phone, SimCard, Person, Contacts, Home, Work, School,
        Cart, Car, Flight, Hospital, Game, Favorite, Star, Folder, Category
    ];
}
