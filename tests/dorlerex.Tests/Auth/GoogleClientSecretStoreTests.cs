/*
 * What the Google client secret store tells its readers: a secret taken in with a new secret for
 * the same client is a change of the secret in force, and a folder not made yet holds no secret.
 */
namespace dorlerex.Tests.Auth;

using dorlerex.Core.Common.Auth;
using Microsoft.Extensions.Logging.Abstractions;

public sealed class GoogleClientSecretStoreTests
{
    private static string Secret(string secret) =>
        $$$"""{"installed":{"client_id":"test.apps.googleusercontent.com","client_secret":"{{{secret}}}"}}""";

    [Fact]
    public void Take_ARotatedSecretForTheSameClient_ChangesTheGeneration()
    {
        var directory = Directory.CreateTempSubdirectory("dorlerex-secret-").FullName;
        var store = new GoogleClientSecretStore(directory, NullLogger<GoogleClientSecretStore>.Instance);
        var offered = Path.Combine(directory, "offered.json");
        File.WriteAllText(offered, Secret("first"));
        Assert.True(store.Take(offered).Usable);
        var taken = store.Generation;

        Assert.True(store.Take(offered).Usable);
        Assert.Equal(taken, store.Generation);
        File.WriteAllText(offered, Secret("rotated"));
        Assert.True(store.Take(offered).Usable);
        Assert.NotEqual(taken, store.Generation);
    }

    [Fact]
    public void Check_InAFolderNotMadeYet_SaysTheSecretIsMissing()
    {
        var directory = Path.Combine(Path.GetTempPath(), "dorlerex-secret-" + Guid.NewGuid().ToString("N"));
        var store = new GoogleClientSecretStore(directory, NullLogger<GoogleClientSecretStore>.Instance);

        Assert.False(store.IsPresent);
        Assert.Equal(GoogleClientSecretStore.MissingProblem, store.Check().Problem);
    }
}
