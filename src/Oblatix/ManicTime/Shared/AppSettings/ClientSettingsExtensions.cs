namespace Oblatix.ManicTime.Shared.AppSettings;

public static class ClientSettingsExtensions
{
    private const string Key = "ClientSettings";

    public static ClientSettings GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<ClientSettings>(Key) ?? new ClientSettings(null);

    public static void SetClientSettings(this IGlobalAppSettingsUpdater updater, ClientSettings settings) => updater.Set(Key, settings);
}
