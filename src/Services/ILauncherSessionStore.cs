namespace PrineTo.Services
{
    /// <summary>Хранилище сессии аккаунта лаунчера. Clear(null) удаляет всегда, иначе только сессию с этим токеном.</summary>
    public interface ILauncherSessionStore
    {
        LauncherAccountSession Load();
        void Save(LauncherAccountSession s);
        void Clear(string expectedToken);
    }
}
