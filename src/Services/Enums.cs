namespace PrineTo.Services
{
    /// <summary>Формат манифеста проекта: JSON API сайта (по умолчанию), текстовый список или подписанный каталог.</summary>
    public enum ManifestKind
    {
        ValorApi,
        Text,
        SignedCatalog
    }

    /// <summary>Как чистить лишние файлы клиента.</summary>
    public enum CleanupMode
    {
        Standard,
        Valor,
        CleanDirsPatchOnly
    }

    /// <summary>Почему чистка лишних файлов пропущена.</summary>
    public enum ExtraSkip
    {
        None = 0,
        SuspiciousList,
        TooMany,
        UnsafeFolder
    }

    /// <summary>Как закончился прошлый запуск 64-битного клиента.</summary>
    public enum Exit64
    {
        Normal,
        Crash,
        Unknown
    }
}
