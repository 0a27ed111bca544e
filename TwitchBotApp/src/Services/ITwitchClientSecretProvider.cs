/*
 * Try-pattern lookup returning whether a client secret was obtained.
 */
namespace TwitchBotApp.Services;

public interface ITwitchClientSecretProvider
{
    bool TryGetClientSecret(out string clientSecret);
}
