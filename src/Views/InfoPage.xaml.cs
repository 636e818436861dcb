/*
 * Shows one of two fixed legal texts, the privacy policy or the terms of use, picked by a
 * navigation query parameter. Navigation hands the query to ApplyQueryAttributes, which sets the
 * header, empties Body and rebuilds it. It adds labels from a static array of heading and text
 * pairs and ends with a caption giving the document edition. The page reads Header and Body, which
 * come from XAML, so InitializeComponent must have run before the query is applied.
 */
using Microsoft.Maui.Controls;
using Elbelio.Services;

namespace Elbelio.Views;

public partial class InfoPage : ContentPage, IQueryAttributable
{
    // Дата последней редакции обоих документов в приложении.
    private const string Edition = "Редакция от 12.10.2026";

    /// <summary>
    /// Privacy policy sections as (heading, text) pairs, shown in array order; an empty heading
    /// marks an opening paragraph that gets no title label.
    /// </summary>
    private static readonly (string H, string T)[] Privacy = new (string, string)[]
    {
        ("", "Программа Elbelio (разработчик Eldenex Brisavik, IPBrisavik.example) создана для хранения паролей и других личных данных только на вашем компьютере."),
        ("Какие данные обрабатываются", "Только те, что вы вводите сами: записи, логины и пароли, данные карт и документов, заметки, группы и шаблоны. Разработчик не получает к ним доступа и не может их увидеть."),
        ("Где хранятся данные", "Все данные хранятся только на этом компьютере, в папке данных программы вашей учетной записи Windows, в зашифрованном виде (AES-256-GCM). Ключ шифрования защищен мастер-паролем (Argon2id), а при включенном входе через Windows Hello - также защитой данных Windows (DPAPI) вашей учетной записи."),
        ("Передача данных", "Программа не обращается к интернету. Она ничего не отправляет ни разработчику, ни третьим лицам, не содержит рекламы, аналитики, счетчиков и отчетов об ошибках."),
        ("Файлы, которые создаете вы", "Резервные копии (.elbelio) зашифрованы и сохраняются туда, куда вы укажете. Экспорт в текстовый формат НЕ зашифрован. За хранение и передачу этих файлов, в том числе через облачные сервисы и мессенджеры, отвечаете вы."),
        ("Windows Hello и файлы", "Windows Hello используется только для входа в программу. Доступ к файлам и папкам - только к тем, которые вы сами выберете в системном диалоге."),
        ("Удаление данных", "Команда «Удалить все данные» в настройках безвозвратно уничтожает хранилище на компьютере. Копии в выбранных вами папках удаляются вручную."),
        ("Изменения", "Новая редакция политики публикуется в обновлении программы. Вопросы можно задать через сайт IPBrisavik.example."),
    };

    /// <summary>
    /// Terms of use in the same shape as Privacy, chosen only when the query's kind value is
    /// exactly "terms".
    /// </summary>
    private static readonly (string H, string T)[] Terms = new (string, string)[]
    {
        ("", "Устанавливая и используя Elbelio, вы соглашаетесь с этими условиями. Если вы с ними не согласны, прекратите использование и удалите программу."),
        ("Программа «как есть»", "Программа предоставляется «как есть», без каких-либо гарантий, явных или подразумеваемых, в том числе гарантий безошибочной и бесперебойной работы и пригодности для определенной цели."),
        ("Мастер-пароль", "Мастер-пароль нигде не хранится и не может быть восстановлен - ни вами, ни разработчиком. Если он забыт, доступ к данным и к зашифрованным им копиям утрачен навсегда."),
        ("Резервные копии", "Вы самостоятельно отвечаете за регулярное создание резервных копий и их хранение вне компьютера. Автоматические копии на том же компьютере не защищают от его потери, кражи, поломки диска или переустановки системы."),
        ("Отказ от ответственности", "Разработчик не несет ответственности за утерю, повреждение, утечку или недоступность данных, а также за любые прямые или косвенные убытки, возникшие в результате использования или невозможности использования программы. В том числе вследствие ошибок программы, сбоев компьютера или операционной системы, утраты устройства, забытого мастер-пароля, действий третьих лиц или вредоносных программ."),
        ("Безопасность компьютера", "Защищенность данных зависит и от самого компьютера: пароля учетной записи Windows, отсутствия вредоносных программ, антивируса и своевременных обновлений системы. Эти условия обеспечиваете вы."),
        ("Открытый экспорт", "Экспорт в открытый текстовый файл сохраняет все данные без шифрования. Безопасность такого файла - полностью на вашей ответственности."),
        ("Коды 2FA", "Если в Elbelio хранятся и пароль, и ключ двухфакторной аутентификации (2FA) одной учетной записи, второй фактор перестает быть независимым: тот, кто откроет хранилище, получит и то, и другое. Для важных учетных записей (почта, банк, Госуслуги) надежнее держать 2FA в отдельном приложении или на отдельном устройстве. Коды рассчитываются по часам устройства и при неверном времени не будут приняты."),
        ("Изменения", "Новая редакция условий публикуется в обновлении программы. Продолжение использования после обновления означает согласие с ней."),
    };

    public InfoPage()
    {
        // Builds the XAML tree that defines Header and Body, which ApplyQueryAttributes writes to.
        InitializeComponent();
    }

    /// <summary>
    /// Replaces the page content on each call from the query, so the same instance can switch
    /// between the two documents.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // A missing key, a null value or any other string falls back to the privacy policy. For
        // example, kind="terms" gives the terms, while kind="privacy", kind="Terms" or no key
        // gives privacy, since the comparison is case-sensitive.
        var terms = query.TryGetValue("kind", out var v) && v?.ToString() == "terms";
        Header.Text = terms ? "Условия использования" : "Политика конфиденциальности";
        // Clearing first keeps sections from piling up when the query is applied again to the same
        // page.
        Body.Children.Clear();
        foreach (var (h, t) in terms ? Terms : Privacy)
        {
            // A heading label appears only for a titled section. It uses the application's "Title"
            // style, with a 12-unit top margin that sets each section off from the text above it.
            if (h != "")
                Body.Children.Add(new Label
                {
                    Text = h, Style = (Style)Application.Current!.Resources["Title"],
                    Margin = new Thickness(0, 12, 0, 0)
                });
            // Each pair adds its body text, the untitled opening paragraph included, with fixed
            // size and line spacing.
            Body.Children.Add(new Label { Text = t, FontSize = 15, LineHeight = 1.2 });
        }
        // Added after the loop, so the edition caption always closes the page, 18 units below the
        // last section.
        Body.Children.Add(new Label
        {
            Text = Edition, Style = (Style)Application.Current!.Resources["Caption"],
            Margin = new Thickness(0, 18, 0, 0)
        });
    }

    /// <summary>
    /// Handler for the page's back control; it forwards to Ui.Back with no checks of its own.
    /// </summary>
    private void OnBack(object? sender, EventArgs e) => Ui.Back();
}
