/*
 * Defines the string keys that the GUI's own dialogs, file browser and controls look up, and
 * builds the three catalogs that every Localization registers in its constructor. Each catalog
 * maps these constants to text, so a constant's value is the only link between a widget's lookup
 * and its wording. The catalogs are built once, on the first read of BuiltIn, and that same list
 * of instances is handed to every Localization created afterwards. A few texts carry a {0} slot
 * meant for Localization.Format, and the last two entries of each table are date format patterns
 * rather than display text.
 */
using System;
using System.Collections.Generic;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>The languages the application itself localizes its own vocabulary into: the words its dialogs, file browser, dropdown and date control draw with. Text a program supplies is not here and is never inferred from these tables.</summary>
    public static class ShadowStrings
    {
        // Keys, exported so an application's code refers to a constant instead of retyping a string that a catalog edit would silently orphan. Grouped to match the catalogs.
        public const string DialogOk = "shadow.dialog.ok";
        /// <summary>
        /// Renaming a key string here moves it for all three tables below at once, but a JSON
        /// catalog loaded through Localization.AddDirectory still holds the old key, so its entry
        /// stops matching and that language falls back to English for it. Because these are const,
        /// a caller compiled against the old value keeps asking for the old key until it is
        /// rebuilt.
        /// </summary>
        public const string DialogCancel = "shadow.dialog.cancel";
        public const string DialogYes = "shadow.dialog.yes";
        public const string DialogNo = "shadow.dialog.no";
        public const string DialogSave = "shadow.dialog.save";
        public const string DialogDiscard = "shadow.dialog.discard";
        public const string DialogClose = "shadow.dialog.close";
        /// <summary>
        /// The English text is "Save changes to {0}?", so
        /// Localization.Format(DialogSaveChangesTitle, "notes.txt") yields "Save changes to
        /// notes.txt?". A plain Get returns the text with {0} still in it, and a call with no
        /// arguments skips formatting altogether.
        /// </summary>
        public const string DialogSaveChangesTitle = "shadow.dialog.saveChangesTitle";
        public const string DialogSaveChangesMessage = "shadow.dialog.saveChangesMessage";
        public const string DialogBusy = "shadow.dialog.busy";
        public const string FileOpenTitle = "shadow.file.openTitle";
        public const string FileSaveTitle = "shadow.file.saveTitle";
        public const string FileChooseFolderTitle = "shadow.file.chooseFolderTitle";
        public const string FileAcceptOpen = "shadow.file.acceptOpen";
        public const string FileAcceptSave = "shadow.file.acceptSave";
        public const string FileAcceptChoose = "shadow.file.acceptChoose";
        public const string FileBack = "shadow.file.back";
        public const string FileForward = "shadow.file.forward";
        public const string FileParent = "shadow.file.parent";
        public const string FileRefresh = "shadow.file.refresh";
        public const string FileTypePath = "shadow.file.typePath";
        public const string FileFilter = "shadow.file.filter";
        public const string FileSaveAs = "shadow.file.saveAs";
        public const string FileName = "shadow.file.name";
        public const string FileUntitled = "shadow.file.untitled";
        public const string FileColumnsTooltip = "shadow.file.columnsTooltip";
        public const string FileHiddenFiles = "shadow.file.hiddenFiles";
        public const string FileEmptyFolder = "shadow.file.emptyFolder";
        public const string FileColumnName = "shadow.file.columnName";
        public const string FileColumnSize = "shadow.file.columnSize";
        public const string FileColumnType = "shadow.file.columnType";
        public const string FileColumnModified = "shadow.file.columnModified";
        public const string FileColumnAttributes = "shadow.file.columnAttributes";
        public const string FileTypePathHint = "shadow.file.typePathHint";
        /// <summary>
        /// {0} receives the offending path. FileNoFolder and FileKindExtension take one argument in
        /// the same way; FileKindExtension formatted with "PNG" gives "PNG file" in English.
        /// </summary>
        public const string FileBadPath = "shadow.file.badPath";
        public const string FileNoFolder = "shadow.file.noFolder";
        public const string FilePermissionDenied = "shadow.file.permissionDenied";
        public const string FileAddressHint = "shadow.file.addressHint";
        public const string FileKindFolder = "shadow.file.kindFolder";
        public const string FileKindFile = "shadow.file.kindFile";
        public const string FileKindExtension = "shadow.file.kindExtension";
        public const string FilePlaceHome = "shadow.file.placeHome";
        public const string FilePlaceDesktop = "shadow.file.placeDesktop";
        public const string FilePlaceDocuments = "shadow.file.placeDocuments";
        public const string FilePlacePictures = "shadow.file.placePictures";
        public const string FilePlaceMusic = "shadow.file.placeMusic";
        public const string FilePlaceVideos = "shadow.file.placeVideos";
        public const string FilePlaceDownloads = "shadow.file.placeDownloads";
        /// <summary>
        /// The filter keys share the shadow.file. prefix with the file-browser group, even though
        /// the constant names start with Filter, so a search by that prefix in a catalog file finds
        /// them alongside the file keys.
        /// </summary>
        public const string FilterAll = "shadow.file.filterAll";
        public const string FilterImages = "shadow.file.filterImages";
        public const string FilterAudio = "shadow.file.filterAudio";
        public const string FilterVideo = "shadow.file.filterVideo";
        public const string FilterText = "shadow.file.filterText";
        /// <summary>
        /// This constant and the five after it sit under shadow.control., the group for the
        /// dropdown, table, search box and calendar.
        /// </summary>
        public const string DropdownPlaceholder = "shadow.control.dropdownPlaceholder";
        public const string TableEmpty = "shadow.control.tableEmpty";
        public const string SearchPlaceholder = "shadow.control.searchPlaceholder";
        /// <summary>Calendar control's field shows when nothing is chosen</summary>
        public const string DatePlaceholder = "shadow.control.datePlaceholder";
        /// <summary>Calendar control's chosen value, as a date format pattern</summary>
        public const string DateFormat = "shadow.control.dateFormat";
        /// <summary>Calendar control's month header, as a date format pattern</summary>
        public const string CalendarMonthFormat = "shadow.control.calendarMonthFormat";

        /// <summary>Every catalog the application ships</summary>
        public static IReadOnlyList<LanguageCatalog> BuiltIn => _builtIn.Value;

        // A lazy rather than eager property: the catalogs are only built when a program first asks for them.
        private static readonly Lazy<IReadOnlyList<LanguageCatalog>> _builtIn = new Lazy<IReadOnlyList<LanguageCatalog>>(() => [English(), Chinese(), Japanese()]);

        /// <summary>
        /// The tag must be exactly "en". The Localization constructor reads
        /// _catalogs[FallbackLanguage] right after registering these catalogs and throws
        /// KeyNotFoundException when that tag is absent. It is also the last table Get consults
        /// before a missing key is recorded and echoed back.
        /// </summary>
        private static LanguageCatalog English() => new LanguageCatalog("en", "English",
            new Dictionary<string, string>
            {
                [DialogOk] = "OK", [DialogCancel] = "Cancel", [DialogYes] = "Yes", [DialogNo] = "No",
                [DialogSave] = "Save", [DialogDiscard] = "Discard", [DialogClose] = "Close",
                [DialogSaveChangesTitle] = "Save changes to {0}?",
                [DialogSaveChangesMessage] = "Your changes will be lost if you do not save them.", [DialogBusy] = "Working…",
                [FileOpenTitle] = "Open", [FileSaveTitle] = "Save file", [FileChooseFolderTitle] = "Choose folder",
                [FileAcceptOpen] = "Open", [FileAcceptSave] = "Save", [FileAcceptChoose] = "Choose",
                [FileBack] = "Back", [FileForward] = "Forward", [FileParent] = "Parent folder", [FileRefresh] = "Refresh",
                [FileTypePath] = "Type a path", [FileFilter] = "Filter", [FileSaveAs] = "Save as", [FileName] = "File name", [FileUntitled] = "Untitled",
                [FileColumnsTooltip] = "Which columns to show", [FileHiddenFiles] = "Hidden files", [FileEmptyFolder] = "This folder is empty",
                [FileColumnName] = "Name", [FileColumnSize] = "Size", [FileColumnType] = "Type", [FileColumnModified] = "Modified", [FileColumnAttributes] = "Attributes",
                [FileTypePathHint] = "Type a path, or press Escape to go back.", [FileBadPath] = "Not a usable path: {0}",
                [FileNoFolder] = "There is no folder at {0}", [FilePermissionDenied] = "Permission denied", [FileAddressHint] = "Ctrl+L to type a path",
                [FileKindFolder] = "Folder", [FileKindFile] = "File", [FileKindExtension] = "{0} file",
                [FilePlaceHome] = "Home", [FilePlaceDesktop] = "Desktop", [FilePlaceDocuments] = "Documents",
                [FilePlacePictures] = "Pictures", [FilePlaceMusic] = "Music", [FilePlaceVideos] = "Videos", [FilePlaceDownloads] = "Downloads",
                [FilterAll] = "All files", [FilterImages] = "Images", [FilterAudio] = "Audio", [FilterVideo] = "Video", [FilterText] = "Text",
                [DropdownPlaceholder] = "Select…", [TableEmpty] = "No rows", [SearchPlaceholder] = "Search",
                [DatePlaceholder] = "Pick a date", [DateFormat] = "d MMM yyyy", [CalendarMonthFormat] = "MMMM yyyy",
            });

        /// <summary>
        /// Registered under zh-Hans, so Localization.Use resolves zh-Hans-CN to this catalog by
        /// trimming the last subtag. Plain zh has nothing shorter to trim to, and zh-Hant walks
        /// zh-Hant, then zh, so both end at English unless a catalog under one of those tags is
        /// added.
        /// </summary>
        private static LanguageCatalog Chinese()
        {
            // The initializer assigns through the dictionary indexer, so a key written twice keeps
            // its later text without any error. A duplicated entry in this table, or in the other
            // two, silently replaces the earlier one.
            var catalog = new LanguageCatalog("zh-Hans", "中文", new Dictionary<string, string>
            {
                [DialogOk] = "确定", [DialogCancel] = "取消", [DialogYes] = "是", [DialogNo] = "否",
                [DialogSave] = "保存", [DialogDiscard] = "不保存", [DialogClose] = "关闭",
                [DialogSaveChangesTitle] = "是否保存对“{0}”的更改？",
                [DialogSaveChangesMessage] = "如果不保存，所做的更改将会丢失。", [DialogBusy] = "处理中…",
                [FileOpenTitle] = "打开", [FileSaveTitle] = "保存文件", [FileChooseFolderTitle] = "选择文件夹",
                [FileAcceptOpen] = "打开", [FileAcceptSave] = "保存", [FileAcceptChoose] = "选择",
                [FileBack] = "后退", [FileForward] = "前进", [FileParent] = "上一级文件夹", [FileRefresh] = "刷新",
                [FileTypePath] = "输入路径", [FileFilter] = "筛选", [FileSaveAs] = "另存为", [FileName] = "文件名", [FileUntitled] = "未命名",
                [FileColumnsTooltip] = "选择要显示的列", [FileHiddenFiles] = "隐藏文件", [FileEmptyFolder] = "此文件夹为空",
                [FileColumnName] = "名称", [FileColumnSize] = "大小", [FileColumnType] = "类型", [FileColumnModified] = "修改时间", [FileColumnAttributes] = "属性",
                [FileTypePathHint] = "请输入路径，或按 Esc 返回。", [FileBadPath] = "无法识别的路径：{0}",
                [FileNoFolder] = "找不到文件夹：{0}", [FilePermissionDenied] = "没有访问权限", [FileAddressHint] = "按 Ctrl+L 输入路径",
                [FileKindFolder] = "文件夹", [FileKindFile] = "文件", [FileKindExtension] = "{0} 文件",
                [FilePlaceHome] = "主目录", [FilePlaceDesktop] = "桌面", [FilePlaceDocuments] = "文档",
                [FilePlacePictures] = "图片", [FilePlaceMusic] = "音乐", [FilePlaceVideos] = "视频", [FilePlaceDownloads] = "下载",
                [FilterAll] = "所有文件", [FilterImages] = "图片", [FilterAudio] = "音频", [FilterVideo] = "视频", [FilterText] = "文本",
                [DropdownPlaceholder] = "请选择…", [TableEmpty] = "暂无数据", [SearchPlaceholder] = "搜索",
                [DatePlaceholder] = "选择日期", [DateFormat] = "yyyy 年 M 月 d 日", [CalendarMonthFormat] = "yyyy 年 M 月",
            });
            // The font list is set on the instance this method returns, after construction; the
            // English catalog leaves PreferredFontFamilies unset. Since BuiltIn caches these
            // instances, every Localization that registers the built-ins holds this same catalog
            // and array.
            catalog.PreferredFontFamilies = new[] { "Noto Sans CJK SC", "Source Han Sans SC", "Noto Sans SC", "Microsoft YaHei", "PingFang SC", "Hiragino Sans GB", "SimHei", "WenQuanYi Micro Hei" };
            return catalog;
        }

        /// <summary>
        /// Registered under the bare tag ja, so ja-JP, or any other tag that begins with ja-,
        /// reaches this catalog through the parent walk in Localization.Resolve. Once ja is
        /// current, Get finds no broader tag, because Parent of ja is null, and goes straight to
        /// English for a key missing here.
        /// </summary>
        private static LanguageCatalog Japanese()
        {
            // The last two entries are .NET custom date patterns: y, M and d are specifiers, and
            // the characters between them are copied through as literal text. A change to that
            // wording has to keep those specifier letters intact, or the date control shows
            // different output.
            var catalog = new LanguageCatalog("ja", "日本語", new Dictionary<string, string>
            {
                [DialogOk] = "OK", [DialogCancel] = "キャンセル", [DialogYes] = "はい", [DialogNo] = "いいえ",
                [DialogSave] = "保存", [DialogDiscard] = "保存しない", [DialogClose] = "閉じる",
                [DialogSaveChangesTitle] = "「{0}」への変更を保存しますか？",
                [DialogSaveChangesMessage] = "保存しないと、変更内容は失われます。", [DialogBusy] = "処理中…",
                [FileOpenTitle] = "開く", [FileSaveTitle] = "ファイルを保存", [FileChooseFolderTitle] = "フォルダーを選択",
                [FileAcceptOpen] = "開く", [FileAcceptSave] = "保存", [FileAcceptChoose] = "選択",
                [FileBack] = "戻る", [FileForward] = "進む", [FileParent] = "親フォルダー", [FileRefresh] = "更新",
                [FileTypePath] = "パスを入力", [FileFilter] = "絞り込み", [FileSaveAs] = "名前を付けて保存", [FileName] = "ファイル名", [FileUntitled] = "無題",
                [FileColumnsTooltip] = "表示する列", [FileHiddenFiles] = "隠しファイル", [FileEmptyFolder] = "このフォルダーは空です",
                [FileColumnName] = "名前", [FileColumnSize] = "サイズ", [FileColumnType] = "種類", [FileColumnModified] = "更新日時", [FileColumnAttributes] = "属性",
                [FileTypePathHint] = "パスを入力するか、Esc キーで戻ります。", [FileBadPath] = "使用できないパスです: {0}",
                [FileNoFolder] = "フォルダーが見つかりません: {0}", [FilePermissionDenied] = "アクセスが拒否されました", [FileAddressHint] = "Ctrl+L でパスを入力",
                [FileKindFolder] = "フォルダー", [FileKindFile] = "ファイル", [FileKindExtension] = "{0} ファイル",
                [FilePlaceHome] = "ホーム", [FilePlaceDesktop] = "デスクトップ", [FilePlaceDocuments] = "ドキュメント",
                [FilePlacePictures] = "ピクチャ", [FilePlaceMusic] = "ミュージック", [FilePlaceVideos] = "ビデオ", [FilePlaceDownloads] = "ダウンロード",
                [FilterAll] = "すべてのファイル", [FilterImages] = "画像", [FilterAudio] = "オーディオ", [FilterVideo] = "動画", [FilterText] = "テキスト",
                [DropdownPlaceholder] = "選択…", [TableEmpty] = "行がありません", [SearchPlaceholder] = "検索",
                [DatePlaceholder] = "日付を選択", [DateFormat] = "yyyy年M月d日", [CalendarMonthFormat] = "yyyy年M月",
            });
            catalog.PreferredFontFamilies = new[] { "Noto Sans CJK JP", "Source Han Sans JP", "Noto Sans JP", "Yu Gothic UI", "Yu Gothic", "Hiragino Sans", "Meiryo", "MS Gothic" };
            return catalog;
        }
    }
}
