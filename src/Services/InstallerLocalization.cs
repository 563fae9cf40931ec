/*
 * Resolves user-facing installer strings from an in-memory table that holds French, English and
 * Arabic text for each key. The column is chosen from the UI language, which is captured once when
 * the class first loads. Callers ask T for a key and get the matching translation, the English
 * column for any other language, or the key itself when it is absent. IsArabic and FlowDirection
 * let the window switch to right-to-left layout for Arabic. Nothing is written after
 * initialization, so every lookup only reads.
 */
using System.Globalization;
using System.Windows;

namespace GalriRel.Installer.Services;

public static class InstallerLocalization
{
    /// <summary>
    /// This is read a single time during static initialization, so changing CurrentUICulture after
    /// the class is first touched has no effect on which column T returns. Only the two-letter
    /// language part is kept: fr-CA and fr-FR both yield "fr", ar-EG yields "ar", and de-DE yields
    /// "de", which later falls through to English. Lowercasing keeps the exact comparisons in T and
    /// IsArabic working even if a culture reports a mixed-case code.
    /// </summary>
    private static readonly string Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();

    /// <summary>
    /// Each entry maps a key to a tuple ordered French, English, Arabic, and T picks an element by
    /// name. The text placed in each tuple must follow that order, or the wrong language will show.
    /// The dictionary uses the default case-sensitive comparer, so "cancel" does not find "Cancel".
    /// Adding a language means adding a tuple element to every entry and a new arm in T. Some
    /// values, such as the Slide*K lines, repeat the same text in more than one column.
    /// </summary>
    private static readonly Dictionary<string, (string Fr, string En, string Ar)> Texts = new()
    {
        ["WindowTitle"] = ("Installer GalriRel", "Install GalriRel", "تثبيت GalriRel"),
        ["IntroTitle"] = ("Votre navigateur privé, prêt en quelques instants.", "Your private browser, ready in moments.", "متصفحك الخاص، جاهز خلال لحظات."),
        ["IntroBody"] = ("L’installateur sécurisé télécharge la dernière version Stable depuis Cytador, vérifie sa signature puis l’installe en arrière-plan.", "The secure installer downloads the latest Stable release from Cytador, verifies its signature, then installs it in the background.", "يقوم المثبّت الآمن بتنزيل أحدث إصدار مستقر من Cytador والتحقق من توقيعه ثم تثبيته في الخلفية."),
        ["Install"] = ("Installer GalriRel", "Install GalriRel", "تثبيت GalriRel"),
        ["Repair"] = ("Réparer ou mettre à jour", "Repair or update", "إصلاح أو تحديث"),
        ["Uninstall"] = ("Désinstaller GalriRel", "Uninstall GalriRel", "إلغاء تثبيت GalriRel"),
        ["Desktop"] = ("Créer un raccourci sur le Bureau", "Create a desktop shortcut", "إنشاء اختصار على سطح المكتب"),
        ["StartMenu"] = ("Ajouter GalriRel au menu Démarrer", "Add GalriRel to the Start menu", "إضافة GalriRel إلى قائمة ابدأ"),
        ["Default"] = ("Ouvrir les paramètres pour choisir GalriRel par défaut", "Open settings to choose GalriRel as default", "فتح الإعدادات لاختيار GalriRel كمتصفح افتراضي"),
        ["Launch"] = ("Lancer GalriRel après l’installation", "Launch GalriRel after installation", "تشغيل GalriRel بعد التثبيت"),
        ["Privacy"] = ("Aucune donnée de navigation n’est envoyée à Cytador pendant l’installation.", "No browsing data is sent to Cytador during installation.", "لا يتم إرسال أي بيانات تصفح إلى Cytador أثناء التثبيت."),
        ["Latest"] = ("Recherche de la dernière version Stable…", "Checking the latest Stable release…", "جارٍ التحقق من أحدث إصدار مستقر…"),
        ["Installing"] = ("Installation sécurisée en cours", "Secure installation in progress", "جارٍ التثبيت الآمن"),
        ["Cancel"] = ("Annuler", "Cancel", "إلغاء"),
        ["DoneTitle"] = ("GalriRel est prêt.", "GalriRel is ready.", "GalriRel جاهز."),
        ["DoneBody"] = ("L’installation a été vérifiée et terminée avec succès.", "Installation was verified and completed successfully.", "تم التحقق من التثبيت وإكماله بنجاح."),
        ["LaunchNow"] = ("Ouvrir GalriRel", "Open GalriRel", "فتح GalriRel"),
        ["Close"] = ("Fermer", "Close", "إغلاق"),
        ["Retry"] = ("Réessayer", "Try again", "إعادة المحاولة"),
        ["ErrorTitle"] = ("L’installation n’a pas été terminée", "Installation wasn't completed", "لم يكتمل التثبيت"),
        ["Details"] = ("Afficher le journal", "Open log", "فتح السجل"),
        ["RemoveData"] = ("Supprimer aussi mes profils, coffres et paramètres locaux", "Also remove my local profiles, vaults, and settings", "حذف الملفات الشخصية والخزائن والإعدادات المحلية أيضًا"),
        ["UninstallBody"] = ("GalriRel sera supprimé. Vos données locales sont conservées sauf si vous choisissez de les effacer.", "GalriRel will be removed. Your local data is kept unless you choose to erase it.", "ستتم إزالة GalriRel. سيتم الاحتفاظ ببياناتك المحلية ما لم تختر حذفها."),
        ["UninstallDone"] = ("GalriRel a été désinstallé.", "GalriRel was uninstalled.", "تم إلغاء تثبيت GalriRel."),
        ["InstalledVersion"] = ("Version installée", "Installed version", "الإصدار المثبت"),
        ["OnlineInstaller"] = ("INSTALLATEUR EN LIGNE SÉCURISÉ", "SECURE ONLINE INSTALLER", "مثبّت آمن عبر الإنترنت"),
        ["Slide1K"] = ("CYTADOR", "CYTADOR", "CYTADOR"),
        ["Slide1T"] = ("Une technologie conçue pour inspirer confiance.", "Technology designed to earn trust.", "تقنية صُممت لبناء الثقة."),
        ["Slide1D"] = ("GalriRel réunit confidentialité, contrôle et simplicité dans une expérience premium.", "GalriRel brings privacy, control, and simplicity together in a premium experience.", "يجمع GalriRel بين الخصوصية والتحكم والبساطة في تجربة متميزة."),
        ["Slide2K"] = ("PRIVATE BY DEFAULT", "PRIVATE BY DEFAULT", "الخصوصية افتراضيًا"),
        ["Slide2T"] = ("Quatre espaces. Quatre identités séparées.", "Four spaces. Four separated identities.", "أربع مساحات. أربع هويات منفصلة."),
        ["Slide2D"] = ("Privé, Personnel, Travail et Banque restent isolés pour limiter les mélanges de données.", "Private, Personal, Work, and Bank stay isolated to reduce data mixing.", "تبقى المساحات الخاصة والشخصية والعمل والبنك معزولة للحد من اختلاط البيانات."),
        ["Slide3K"] = ("AXIVPN INTÉGRÉ", "BUILT-IN AXIVPN", "AXIVPN مدمج"),
        ["Slide3T"] = ("La protection réseau fait partie du navigateur.", "Network protection is part of the browser.", "حماية الشبكة جزء من المتصفح."),
        ["Slide3D"] = ("Aucune application PeltaviaVPN séparée n’est nécessaire pour utiliser l’intégration du navigateur.", "No separate PeltaviaVPN app is required to use the browser integration.", "لا يلزم تطبيق PeltaviaVPN منفصل لاستخدام التكامل داخل المتصفح."),
        ["Slide4K"] = ("BUSINESS PROTECTION", "BUSINESS PROTECTION", "حماية الأعمال"),
        ["Slide4T"] = ("Vault, PeltaviaMail et sessions sécurisées.", "Vault, PeltaviaMail, and secure sessions.", "الخزنة وAxiMail والجلسات الآمنة."),
        ["Slide4D"] = ("Les données professionnelles restent sous contrôle et le remplissage du Vault demeure toujours volontaire.", "Business data stays under control, and Vault filling always remains voluntary.", "تبقى بيانات الأعمال تحت السيطرة ويظل ملء الخزنة دائمًا اختياريًا."),
        ["StagePreparing"] = ("Préparation de l’installateur sécurisé…", "Preparing secure installer…", "جارٍ إعداد المثبّت الآمن…"),
        ["StageChecking"] = ("Vérification de la dernière version Stable…", "Checking the latest Stable release…", "جارٍ التحقق من أحدث إصدار مستقر…"),
        ["StageDownloading"] = ("Téléchargement d’GalriRel…", "Downloading GalriRel…", "جارٍ تنزيل GalriRel…"),
        ["StageHash"] = ("Vérification de l’empreinte SHA-256…", "Verifying package SHA-256…", "جارٍ التحقق من بصمة SHA-256…"),
        ["StageDotNet"] = ("Installation de Microsoft .NET 8 Desktop Runtime…", "Installing Microsoft .NET 8 Desktop Runtime…", "جارٍ تثبيت Microsoft .NET 8 Desktop Runtime…"),
        ["StageWebView2"] = ("Installation de Microsoft Edge WebView2 Runtime…", "Installing Microsoft Edge WebView2 Runtime…", "جارٍ تثبيت Microsoft Edge WebView2 Runtime…"),
        ["StageInstalling"] = ("Installation des fichiers GalriRel…", "Installing GalriRel files…", "جارٍ تثبيت ملفات GalriRel…"),
        ["StageRegistering"] = ("Intégration d’GalriRel à Windows…", "Registering GalriRel in Windows…", "جارٍ دمج GalriRel مع Windows…"),
        ["StageReady"] = ("GalriRel est prêt.", "GalriRel is ready.", "GalriRel جاهز."),
        ["StageRemoveIntegration"] = ("Suppression de l’intégration Windows…", "Removing Windows integration…", "جارٍ إزالة تكامل Windows…"),
        ["StageRemoveFiles"] = ("Suppression des fichiers de l’application…", "Removing GalriRel application files…", "جارٍ إزالة ملفات تطبيق GalriRel…"),
        ["StageRemoveData"] = ("Suppression des données locales GalriRel…", "Removing local GalriRel data…", "جارٍ إزالة بيانات GalriRel المحلية…"),
        ["StageUninstallDone"] = ("Désinstallation terminée.", "Uninstall complete.", "اكتملت إزالة التثبيت."),
        ["AlreadyRunning"] = ("L’installateur GalriRel est déjà ouvert.", "GalriRel Setup is already running.", "مثبّت GalriRel قيد التشغيل بالفعل.")
    };

    /// <summary>
    /// This is true only when the captured language is exactly "ar", and it is the single input to
    /// FlowDirection. Other right-to-left languages therefore still render left to right, and they
    /// also get English text.
    /// </summary>
    public static bool IsArabic => Language == "ar";
    public static FlowDirection FlowDirection => IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>
    /// With a UI culture of ar-SA, T("Cancel") returns the Arabic column, and with de-DE it returns
    /// "Cancel" from the English column. T("Missing") returns "Missing" unchanged, so an unknown
    /// key shows up as raw text in the UI instead of throwing.
    /// </summary>
    public static string T(string key)
    {
        // Falling back to the key keeps the window usable when a key is misspelled or not yet
        // added, at the cost of showing the identifier to the user.
        if (!Texts.TryGetValue(key, out var value)) return key;
        // Any language other than French or Arabic, including the invariant culture's code, lands
        // on the discard arm and gets English.
        return Language switch
        {
            "fr" => value.Fr,
            "ar" => value.Ar,
            _ => value.En
        };
    }
}
