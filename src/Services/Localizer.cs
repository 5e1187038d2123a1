/*
 * Holds the current UI language in a process-wide singleton and maps a fixed set of string keys to
 * their text in that language. UI bindings read text through the indexer. SetLanguage validates a
 * code and stores it, then raises PropertyChanged so bound text refreshes, and finally raises the
 * plain LanguageChanged event. Lookups depend on LangOrder: the position of the current code in
 * that array picks the column in each Map row, and column 0 (English) is the fallback. Languages
 * carries the same codes with display names.
 */
using System.ComponentModel;

namespace Tanuki.Services;

/// <summary>
/// Lightweight in-app UI localizer. 8 supported languages.
/// Default is English.
/// </summary>
public sealed class Localizer : INotifyPropertyChanged
{
    /// <summary>
    /// Shared instance read by bindings and code alike. The language lives in its fields, so every
    /// reader of this instance sees one current language.
    /// </summary>
    public static Localizer Instance { get; } = new();

    /// <summary>
    /// Raised only by SetLanguage. The indexer has no setter, so displayed text changes only
    /// through a language switch.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Parameterless hook raised last in SetLanguage. By then every PropertyChanged notification
    /// has gone out and Language already returns the new code.
    /// </summary>
    public event Action? LanguageChanged;

    /// <summary>
    /// Holds a LangOrder code. It starts as English, and SetLanguage turns any unknown code into
    /// "en" before storing it.
    /// </summary>
    private string _lang = "en";
    public string Language => _lang;
    /// <summary>
    /// Arabic is the only right-to-left language in the supported set, so one comparison is enough.
    /// Any right-to-left language added later would have to be added here too.
    /// </summary>
    public bool IsRightToLeft => _lang == "ar";

    /// <summary>
    /// Normalises and validates the code, then notifies only if the language really changes. For
    /// example, SetLanguage(" fr ") trims to "fr", finds it at index 7, switches and notifies,
    /// while SetLanguage("de") becomes "en".
    /// </summary>
    public void SetLanguage(string code)
    {
        // Null, empty or whitespace input means English, and otherwise surrounding spaces are
        // removed. The lookup below is case-sensitive, so "FR" is not found and also falls back to
        // English.
        code = string.IsNullOrWhiteSpace(code) ? "en" : code.Trim();
        if (Array.IndexOf(LangOrder, code) < 0) code = "en";
        // Re-applying the stored language returns here without refreshing every bound string.
        if (_lang == code) return;
        _lang = code;

        // An empty property name tells bindings that every property of this object changed.
        PropertyChanged?.Invoke(this, new(string.Empty));
        // "Item[]" is the property name used for indexer change notifications, so bindings that go
        // through this[key] re-read their text.
        PropertyChanged?.Invoke(this, new("Item[]"));
        PropertyChanged?.Invoke(this, new(nameof(Language)));
        PropertyChanged?.Invoke(this, new(nameof(IsRightToLeft)));
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// Returns the text for key in the current language. If a Map row has a missing or empty entry
    /// for that language, the English text at position 0 is used. A key not in Map is returned
    /// unchanged, so an untranslated key shows as itself. For example, with "ru" this["Clear"]
    /// gives "Очистить", and this["Unknown"] gives "Unknown". A null key makes
    /// Dictionary.TryGetValue throw.
    /// </summary>
    public string this[string key]
    {
        get
        {
            if (Map.TryGetValue(key, out var arr))
            {
                int idx = Array.IndexOf(LangOrder, _lang);
                // Because of the length check, a row shorter than LangOrder falls back to English
                // instead of throwing.
                if (idx >= 0 && idx < arr.Length && !string.IsNullOrEmpty(arr[idx])) return arr[idx];
                return arr[0]; // Fallback to English
            }
            return key;
        }
    }

    /// <summary>
    /// Code and name pairs for picking a language, each name written in its own language. Codes and
    /// order match LangOrder. A code listed only here would be turned into English by SetLanguage,
    /// because that method validates against LangOrder.
    /// </summary>
    public static readonly (string Code, string DisplayName)[] Languages =
    {
        ("en", "English"), ("zh", "中文"), ("hi", "हिन्दी"), ("es", "Español"), 
        ("ar", "العربية"), ("pt", "Português"), ("ru", "Русский"), ("fr", "Français")
    };

    /// <summary>
    /// Defines the column order of every Map row: the index of a code here is the index of its
    /// text. SetLanguage also replaces any code not listed here with English.
    /// </summary>
    private static readonly string[] LangOrder = { "en", "zh", "hi", "es", "ar", "pt", "ru", "fr" };

    /// <summary>
    /// Translation table keyed by UI string id, using the default case-sensitive comparer. Each row
    /// holds the text for one key in LangOrder order. A word may repeat across columns where
    /// languages share it, such as "Extensions" in English and French.
    /// </summary>
    private static readonly Dictionary<string, string[]> Map = new()
    {
        ["Library"] = new[] { "Library", "书库", "पुस्तकालय", "Biblioteca", "المكتبة", "Biblioteca", "Библиотека", "Bibliothèque" },
        ["Browse"] = new[] { "Browse", "浏览", "ब्राउज़", "Explorar", "تصفح", "Explorar", "Обзор", "Parcourir" },
        ["Downloads"] = new[] { "Downloads", "下载", "डाउनलोड", "Descargas", "التنزيلات", "Downloads", "Загрузки", "Téléchargements" },
        ["History"] = new[] { "History", "历史", "इतिहास", "Historial", "السجل", "Histórico", "История", "Historique" },
        ["Extensions"] = new[] { "Extensions", "扩展", "एक्सटेंशन", "Extensiones", "الإضافات", "Extensões", "Расширения", "Extensions" },
        ["Settings"] = new[] { "Settings", "设置", "सेटिंग्स", "Ajustes", "الإعدادات", "Configurações", "Настройки", "Paramètres" },
        ["Import"] = new[] { "Import", "导入", "आयात", "Importar", "استيراد", "Importar", "Импорт", "Importer" },
        ["Reading"] = new[] { "Reading", "阅读", "पढ़ना", "Lectura", "القراءة", "Leitura", "Чтение", "Lecture" },
        ["Folders"] = new[] { "Folders", "文件夹", "फ़ोल्डर", "Carpetas", "المجلدات", "Pastas", "Папки", "Dossiers" },
        ["Search"] = new[] { "Search", "搜索", "खोज", "Buscar", "بحث", "Pesquisar", "Поиск", "Rechercher" },
        ["Chapters"] = new[] { "Chapters", "章节", "अध्याय", "Capítulos", "الفصول", "Capítulos", "Главы", "Chapitres" },
        ["Reader"] = new[] { "Reader", "阅读器", "रीडर", "Lector", "القارئ", "Leitor", "Читалка", "Lecteur" },
        ["Resume"] = new[] { "Resume", "继续", "जारी रखें", "Reanudar", "استئناف", "Retomar", "Продолжить", "Reprendre" },
        ["Refresh"] = new[] { "Refresh", "刷新", "ताज़ा करें", "Actualizar", "تحديث", "Atualizar", "Обновить", "Actualiser" },

        ["LibraryEmpty"] = new[] { "Your library is empty", "您的书库是空的", "आपका पुस्तकालय खाली है", "Tu biblioteca está vacía", "مكتبتك فارغة", "Sua biblioteca está vazia", "Ваша библиотека пуста", "Votre bibliothèque est vide" },
        ["LibraryEmptyHint"] = new[] { "Download chapters from Browse to build your collection", "从“浏览”下载章节以建立你的收藏", "अपना संग्रह बनाने के लिए ब्राउज़ से अध्याय डाउनलोड करें", "Descarga capítulos desde Explorar para crear tu colección", "نزّل الفصول من تصفح لبناء مجموعتك", "Baixe capítulos em Explorar para montar sua coleção", "Скачивайте главы из «Обзора», чтобы собрать коллекцию", "Téléchargez des chapitres depuis Parcourir pour constituer votre collection" },
        ["BrowseManga"] = new[] { "Browse Manga", "浏览漫画", "मंगा ब्राउज़ करें", "Explorar manga", "تصفح المانجا", "Explorar mangás", "Обзор манги", "Parcourir les mangas" },
        ["SearchLibrary"] = new[] { "Search library...", "搜索书库…", "पुस्तकालय खोजें...", "Buscar en la biblioteca...", "ابحث في المكتبة...", "Pesquisar na biblioteca...", "Поиск в библиотеке...", "Rechercher dans la bibliothèque..." },
        ["NoMangaDownloaded"] = new[] { "No manga downloaded yet", "尚未下载漫画", "अभी तक कोई मंगा डाउनलोड नहीं हुआ", "Aún no hay manga descargado", "لم يتم تنزيل أي مانجا بعد", "Nenhum mangá baixado ainda", "Манга ещё не загружена", "Aucun manga téléchargé" },
        ["ContinueReading"] = new[] { "CONTINUE READING", "继续阅读", "पढ़ना जारी रखें", "CONTINUAR LEYENDO", "متابعة القراءة", "CONTINUAR LENDO", "ПРОДОЛЖИТЬ ЧТЕНИЕ", "CONTINUER LA LECTURE" },
        ["StartReading"] = new[] { "START READING", "开始阅读", "पढ़ना शुरू करें", "EMPEZAR A LEER", "ابدأ القراءة", "COMEÇAR A LER", "НАЧАТЬ ЧТЕНИЕ", "COMMENCER LA LECTURE" },
        ["PickUpWhere"] = new[] { "Pick up where you left off", "从上次中断处继续", "जहाँ छोड़ा था वहीं से जारी रखें", "Retoma donde lo dejaste", "تابع من حيث توقفت", "Continue de onde parou", "Продолжите с того места, где остановились", "Reprenez où vous vous êtes arrêté" },
        ["BeginJourney"] = new[] { "Begin your journey", "开始你的旅程", "अपनी यात्रा शुरू करें", "Comienza tu viaje", "ابدأ رحلتك", "Comece sua jornada", "Начните своё путешествие", "Commencez votre voyage" },
        ["ChaptersDownloaded"] = new[] { "chapters downloaded", "章已下载", "अध्याय डाउनलोड किए गए", "capítulos descargados", "فصول تم تنزيلها", "capítulos baixados", "глав загружено", "chapitres téléchargés" },
        ["ChAbbrev"] = new[] { "CH.", "章", "अध्या.", "cap.", "فصل", "cap.", "гл.", "ch." },
        ["Section"] = new[] { "Section", "章节", "खंड", "Sección", "قسم", "Seção", "Раздел", "Section" },
        ["Page"] = new[] { "Page", "页", "पृष्ठ", "Página", "صفحة", "Página", "Страница", "Page" },

        ["ImportDesc"] = new[] { "Import manga, comics, books from your PC.", "从电脑导入漫画、漫画书和书籍。", "अपने पीसी से मंगा, कॉमिक्स, किताबें आयात करें।", "Importa manga, cómics y libros desde tu PC.", "استورد المانجا والكوميكس والكتب من جهازك.", "Importe mangás, quadrinhos e livros do seu PC.", "Импортируйте мангу, комиксы и книги с ПК.", "Importez mangas, BD et livres depuis votre PC." },
        ["BrowseFiles"] = new[] { "Browse Files", "浏览文件", "फ़ाइलें ब्राउज़ करें", "Explorar archivos", "تصفح الملفات", "Procurar arquivos", "Выбрать файлы", "Parcourir les fichiers" },
        ["BrowseFolder"] = new[] { "Browse Folder", "浏览文件夹", "फ़ोल्डर ब्राउज़ करें", "Explorar carpeta", "تصفح المجلد", "Procurar pasta", "Выбрать папку", "Parcourir le dossier" },
        ["SinglePage"] = new[] { "Single Page", "单页", "एकल पृष्ठ", "Página única", "صفحة واحدة", "Página única", "Одна страница", "Page simple" },
        ["DoublePage"] = new[] { "Double Page", "双页", "दोहरा पृष्ठ", "Página doble", "صفحتان", "Página dupla", "Две страницы", "Double page" },
        ["LongStrip"] = new[] { "Long Strip", "长条", "लंबी पट्टी", "Tira larga", "شريط طويل", "Tira longa", "Лента", "Bande longue" },
        ["SinglePageDesc"] = new[] { "One page at a time", "每次一页", "एक बार में एक पृष्ठ", "Una página a la vez", "صفحة واحدة في كل مرة", "Uma página por vez", "По одной странице", "Une page à la fois" },
        ["DoublePageDesc"] = new[] { "Side-by-side spread", "并排展示", "साथ-साथ फैलाव", "Doble página lado a lado", "عرض جنبًا إلى جنب", "Lado a lado", "Разворот", "Côte à côte" },
        ["LongStripDesc"] = new[] { "Vertical scroll (webtoon)", "垂直滚动（条漫）", "ऊर्ध्वाधर स्क्रॉल (वेबटून)", "Desplazamiento vertical (webtoon)", "تمرير عمودي (ويبتون)", "Rolagem vertical (webtoon)", "Вертикальная прокрутка (вебтун)", "Défilement vertical (webtoon)" },

        ["Storage"] = new[] { "Storage", "存储", "स्टोरेज", "Almacenamiento", "التخزين", "Armazenamento", "Хранилище", "Stockage" },
        ["Data"] = new[] { "Data", "数据", "डेटा", "Datos", "البيانات", "Dados", "Данные", "Données" },
        ["Wallpaper"] = new[] { "Wallpaper", "壁纸", "वॉलपेपर", "Fondo de pantalla", "الخلفية", "Papel de parede", "Обои", "Fond d'écran" },
        ["AppIcon"] = new[] { "App Icon", "应用图标", "ऐप आइकन", "Icono de la app", "أيقونة التطبيق", "Ícone do app", "Значок приложения", "Icône de l'app" },
        ["ThemeColors"] = new[] { "Theme Colors", "主题颜色", "थीम रंग", "Colores del tema", "ألوان السمة", "Cores do tema", "Цвета темы", "Couleurs du thème" },
        ["About"] = new[] { "About", "关于", "परिचय", "Acerca de", "حول", "Sobre", "О программе", "À propos" },
        ["Language"] = new[] { "Language", "语言", "भाषा", "Idioma", "اللغة", "Idioma", "Язык", "Langue" },
        ["Subscribe"] = new[] { "Subscribe", "订阅", "सदस्यता लें", "Suscribirse", "اشترك", "Assinar", "Подписаться", "S'abonner" },
        ["Activate"] = new[] { "Activate", "激活", "सक्रिय करें", "Activar", "تفعيل", "Ativar", "Активировать", "Activer" },
        ["ManageSub"] = new[] { "Manage subscription", "管理订阅", "सदस्यता प्रबंधित करें", "Gestionar suscripción", "إدارة الاشتراك", "Gerenciar assinatura", "Управление подпиской", "Gérer l'abonnement" },
        ["RefreshStatus"] = new[] { "Refresh status", "刷新状态", "स्थिति ताज़ा करें", "Actualizar estado", "تحديث الحالة", "Atualizar status", "Обновить статус", "Actualiser le statut" },
        ["SignOut"] = new[] { "Sign out", "退出", "साइन आउट", "Cerrar sesión", "تسجيل الخروج", "Sair", "Выйти", "Se déconnecter" },
        ["BrowseFile"] = new[] { "Browse", "浏览", "ब्राउज़ करें", "Examinar", "تصفح", "Procurar", "Обзор", "Parcourir" },
        ["Clear"] = new[] { "Clear", "清除", "साफ़ करें", "Borrar", "مسح", "Limpar", "Очистить", "Effacer" },
        ["OpenFolder"] = new[] { "Open Folder", "打开文件夹", "फ़ोल्डर खोलें", "Abrir carpeta", "فتح المجلد", "Abrir pasta", "Открыть папку", "Ouvrir le dossier" },
        ["ResetAll"] = new[] { "Reset All", "全部重置", "सभी रीसेट करें", "Restablecer todo", "إعادة تعيين الكل", "Redefinir tudo", "Сбросить всё", "Tout réinitialiser" },
        ["ClearHistory"] = new[] { "Clear History", "清除历史", "इतिहास साफ़ करें", "Borrar historial", "مسح السجل", "Limpar histórico", "Очистить историю", "Effacer l'historique" },
        ["DownloadLocation"] = new[] { "Download Location", "下载位置", "डाउनलोड स्थान", "Ubicación de descargas", "موقع التنزيل", "Local de download", "Папка загрузок", "Dossier de téléchargement" },
        ["BackgroundImage"] = new[] { "Background Image", "背景图片", "पृष्ठभूमि छवि", "Imagen de fondo", "صورة الخلفية", "Imagem de fundo", "Фоновое изображение", "Image de fond" },
        ["ApplicationIcon"] = new[] { "Application Icon", "应用图标", "एप्लिकेशन आइकन", "Icono de la aplicación", "أيقونة التطبيق", "Ícone do aplicativo", "Значок приложения", "Icône de l'application" }
    };
}
