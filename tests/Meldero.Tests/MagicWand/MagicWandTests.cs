/*
 * Exercises the update client end to end against UpdateFixture's local HTTP server: checking for a
 * newer version, downloading with checksum verification, applying full and differential updates,
 * and rolling back. Each test gets its own fixture, because xUnit creates a new class instance per
 * test and Dispose tears the fixture down. Tests set up a manifest with ServeFull or ServeManifest
 * first, then build a wand with Wand. The wand must call CheckForUpdateAsync before
 * DownloadUpdateAsync and ApplyUpdateAsync, since each step consumes the previous step's result.
 */
using System.Text;
using MagicWand.Core;
using MagicWand.Core.Models;
using MagicWand.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Meldero.Tests.MagicWand;

public sealed class MagicWandTests : IDisposable
{
    private static readonly Version V1 = new(1, 0, 0);
    private readonly UpdateFixture _fx = new();

    public void Dispose() => _fx.Dispose();

    private IMagicWand Wand(Version current, Action<MagicWandBuilder>? configure = null)
    {
        // AllowInsecureHttp is needed because the fixture serves plain http on 127.0.0.1.
        var builder = new MagicWandBuilder()
            .WithManifestUrl(_fx.Url + "manifest.json")
            .WithCurrentVersion(current)
            .WithInstallDirectory(_fx.InstallDir)
            .WithBackup(b => b.BackupDirectory = Path.Combine(_fx.Root, "backups"))
            .AllowInsecureHttp();
        configure?.Invoke(builder);
        return builder.Build();
    }

    /// <summary>
    /// The triple-dollar raw string lets {{{…}}} interpolate while single braces stay literal JSON.
    /// When no checksum is given, the real "sha256:" digest of the archive is used. The files JSON
    /// is returned so that callers can splice a differential source into it.
    /// </summary>
    private string ServeFull(byte[] archive, string? checksum = null)
    {
        _fx.Files["app.zip"] = archive;
        var files = $$$"""{"full":{"url":"{{{_fx.Url}}}app.zip","checksum":"{{{checksum ?? UpdateFixture.Sha256(archive)}}}"}}""";
        _fx.ServeManifest("2.0.0", files);
        return files;
    }

    /// <summary>
    /// Preferences are saved through a separate service provider built from the same fixture
    /// settings. The assertions that follow rely on later wands reading what was saved here.
    /// </summary>
    private async Task SavePreferencesAsync(UpdatePreferences preferences)
    {
        using var services = _fx.Services(V1);
        await services.GetRequiredService<IUpdatePreferencesStore>().SaveAsync(preferences);
    }

    [Fact]
    public async Task Check_FindsNewer_HonoursSkipAndRemind_EqualIsUpToDate()
    {
        ServeFull(UpdateFixture.Zip(("a.txt", "v2")));

        var found = await Wand(V1).CheckForUpdateAsync();
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, found.Status);
        Assert.Equal(new Version(2, 0, 0), found.Update!.Version);
        // A current version equal to the manifest's 2.0.0 counts as up to date.
        Assert.Equal(UpdateCheckStatus.NoUpdateAvailable, (await Wand(new Version(2, 0, 0)).CheckForUpdateAsync()).Status);

        await SavePreferencesAsync(new UpdatePreferences { SkippedVersion = "2.0.0" });
        Assert.Equal(UpdateCheckStatus.Skipped, (await Wand(V1).CheckForUpdateAsync()).Status);

        // This save replaces the skip preference. A remind time one day ahead then yields
        // RemindLater.
        await SavePreferencesAsync(new UpdatePreferences { RemindAfter = DateTimeOffset.UtcNow.AddDays(1) });
        Assert.Equal(UpdateCheckStatus.RemindLater, (await Wand(V1).CheckForUpdateAsync()).Status);
    }

    [Fact]
    public async Task Download_VerifiesChecksum_AndRejectsWrongOne()
    {
        var archive = UpdateFixture.Zip(("a.txt", "v2"));
        ServeFull(archive);
        var wand = Wand(V1);

        var ok = await wand.DownloadUpdateAsync((await wand.CheckForUpdateAsync()).Update!);
        Assert.True(ok.Success, ok.ErrorMessage);
        Assert.Equal(archive, File.ReadAllBytes(ok.Download!.LocalPath));

        // The 64 zero hex digits are a well-formed sha256 checksum that does not match the
        // archive, so the download must fail. The same wand re-checks first to pick up the new
        // manifest.
        ServeFull(archive, "sha256:" + new string('0', 64));
        var bad = await wand.DownloadUpdateAsync((await wand.CheckForUpdateAsync()).Update!);
        Assert.False(bad.Success);
    }

    [Fact]
    public async Task Download_FailedDifferential_FallsBackToFullArchive()
    {
        var archive = UpdateFixture.Zip(("a.txt", "v2"));
        var full = ServeFull(archive);
        // diff.json names a file the server does not have.
        _fx.Files["diff.json"] = Encoding.UTF8.GetBytes(
            $$"""{"baseUrl":"{{_fx.Url}}files","checksumAlgorithm":"sha256","files":[{"path":"a.txt","url":"a.txt"}]}""");
        // The Replace puts a differential source ahead of "full" in the same manifest. diff.json
        // points at files/a.txt, which is not in Files, so the server returns 404.
        _fx.ServeManifest("2.0.0", full.Replace("{\"full\"", "{\"differential\":{\"manifestUrl\":\"diff.json\"},\"full\""));
        // MaxRetries = 0 makes the failed differential fetch fail at once, before the wand falls
        // back to the full archive.
        var wand = Wand(V1, b => b.WithDownload(d => d.MaxRetries = 0));

        var check = await wand.CheckForUpdateAsync();
        Assert.Equal(UpdateSourceType.Differential, check.Update!.Source!.Type);
        var result = await wand.DownloadUpdateAsync(check.Update);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(UpdateSourceType.FullArchive, result.Download!.SourceType);
        Assert.Equal(archive, File.ReadAllBytes(result.Download.LocalPath));
    }

    [Fact]
    public async Task Apply_Differential_ReplacesChangedFilesAndDeletesDropped()
    {
        File.WriteAllText(Path.Combine(_fx.InstallDir, "a.txt"), "v1");
        File.WriteAllText(Path.Combine(_fx.InstallDir, "old.txt"), "gone");
        var v2 = Encoding.UTF8.GetBytes("v2");
        _fx.Files["files/a.txt"] = v2;
        _fx.Files["diff.json"] = Encoding.UTF8.GetBytes(
            $$"""{"baseUrl":"{{_fx.Url}}files","files":[{"path":"a.txt","url":"a.txt","checksum":"{{UpdateFixture.Sha256(v2)[7..]}}"},{"path":"old.txt","action":"delete"}]}""");
        _fx.ServeManifest("2.0.0", """{"differential":{"manifestUrl":"diff.json"}}""");
        var wand = Wand(V1);

        var download = await wand.DownloadUpdateAsync((await wand.CheckForUpdateAsync()).Update!);
        Assert.Equal(UpdateSourceType.Differential, download.Download!.SourceType);
        var applied = await wand.ApplyUpdateAsync(download.Download);

        Assert.True(applied.Success, applied.ErrorMessage);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(_fx.InstallDir, "a.txt")));
        Assert.False(File.Exists(Path.Combine(_fx.InstallDir, "old.txt")));
    }

    [Fact]
    public async Task Apply_BacksUpAndReplacesFiles_RollbackRestoresThem()
    {
        var file = Path.Combine(_fx.InstallDir, "a.txt");
        File.WriteAllText(file, "v1");
        ServeFull(UpdateFixture.Zip(("a.txt", "v2"), ("sub/b.txt", "new")));
        var wand = Wand(V1);
        var download = await wand.DownloadUpdateAsync((await wand.CheckForUpdateAsync()).Update!);

        var applied = await wand.ApplyUpdateAsync(download.Download!);
        Assert.True(applied.Success, applied.ErrorMessage);
        Assert.Equal("v2", File.ReadAllText(file));
        Assert.Equal("new", File.ReadAllText(Path.Combine(_fx.InstallDir, "sub", "b.txt")));
        // Exactly one backup file is expected for this single apply.
        Assert.Single(Directory.GetFiles(Path.Combine(_fx.Root, "backups")));

        var rollback = await wand.RollbackAsync();
        Assert.True(rollback.Success, rollback.ErrorMessage);
        Assert.Equal("v1", File.ReadAllText(file));
    }
}
