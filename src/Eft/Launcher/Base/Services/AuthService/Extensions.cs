namespace Eft.Launcher.Base.Services.AuthService
{
    using System;
    using Eft.Launcher.Network.Http;
    using Eft.Launcher.Services.AuthService;

    /// <summary>
    /// Расширения позволяющие добавлять доп данные в исключения
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Источник авторизации отправивший запрос
        /// </summary>
        /// <typeparam name="T">Тип исключения API</typeparam>
        /// <param name="exception">Исключение</param>
        /// <param name="authServiceType">Тип внешнего AuthService</param>
        /// <returns>Подготовленное исключение</returns>
        public static T WithAuthServiceType<T>(this T exception, AuthServiceType authServiceType)
            where T: ApiNetworkException
        {
            // The key is nameof(AuthService), which is just the text "AuthService";
            // GetAuthServiceType reads the same key, so both must change together. Writing again
            // overwrites any earlier tag.
            exception.Data[nameof(AuthService)] = authServiceType;

            // Returns the same instance so the call can sit inside a throw expression or chain
            // with other helpers.
            return exception;
        }

        /// <summary>
        /// Возвращает <see cref="AuthServiceType"/> с которым произошла ошибка
        /// </summary>
        /// <typeparam name="T">Тип исключения API</typeparam>
        /// <param name="exception">Исключение</param>
        /// <returns>Тип AuthService с которым произошла ошибка</returns>
        /// <exception cref="NullReferenceException">Не было контекста <see cref="AuthService"/></exception>
        public static AuthServiceType GetAuthServiceType<T>(this T exception)
            where T : ApiNetworkException
        {
            // If the exception was never tagged, the lookup yields null and unboxing throws
            // NullReferenceException; a value of another type stored under this key throws
            // InvalidCastException.
            return (AuthServiceType)exception.Data[nameof(AuthService)];
        }

        /// <summary>
        /// Преобразование <see cref="AuthServiceType"/> в строковую репрезентацию читаемую бекендом
        /// </summary>
        /// <param name="authServiceType">Тип <see cref="AuthServiceType"/></param>
        /// <returns>Строковое представление <see cref="AuthServiceType"/> для бекенда</returns>
        public static string ToBackendProviderString(this AuthServiceType authServiceType)
        {
            switch (authServiceType)
            {
                case AuthServiceType.EpicGameStore:
                    // The backend label differs from the user label below, so keep the two
                    // switches separate.
                    return "Epic";
                case AuthServiceType.Steam:
                    return "Steam";
                default:
                    // Unlisted types fall back to the enum member name, so renaming a member
                    // changes the label the backend receives.
                    return authServiceType.ToString();
            }
        }

        /// <summary>
        /// Преобразование <see cref="AuthServiceType"/> в строковую репрезентацию читаемую пользователем
        /// </summary>
        /// <param name="authServiceType">Тип <see cref="AuthServiceType"/></param>
        /// <returns>Строковое представление <see cref="AuthServiceType"/> отображаемое пользователю</returns>
        public static string ToUserString(this AuthServiceType authServiceType)
        {
            switch (authServiceType)
            {
                case AuthServiceType.EpicGameStore:
                    return "Epic Games";
                case AuthServiceType.Steam:
                    return "Steam";
                default:
                    // Players see the raw enum member name for any type without its own case.
                    return authServiceType.ToString();
            }
        }
    }
}
