using System.IO;
using PririRel.Properties;
using System.Security.Cryptography;

public class CourseStoreTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"));
    private readonly string previousRoot = Settings.Default.StoreRoot;

    public CourseStoreTests()
    {
        Settings.Default.StoreRoot = root;
    }

    public void Dispose()
    {
        Settings.Default.StoreRoot = previousRoot;
        Settings.Default.Save();
        Directory.Delete(root, true);
    }

    private static byte[] NewKey()
    {
        byte[] key = new byte[32];
        using var random = RandomNumberGenerator.Create();
        random.GetBytes(key);
        return key;
    }

    [Fact]
    public void LicencesAreListedFoundBySlugAndRemoved()
    {
        CourseTokenStore.SaveLicense(new CourseSession { LicenseId = 1, CourseId = 7, CourseSlug = "alpha", Token = "t1", ActivatedUtc = new DateTime(2026, 1, 1) }, null);
        CourseTokenStore.SaveLicense(new CourseSession { LicenseId = 2, CourseId = 7, CourseSlug = "alpha", Token = "t2", ActivatedUtc = new DateTime(2026, 2, 1) }, null);
        CourseTokenStore.SaveLicense(new CourseSession { LicenseId = 3, CourseId = 8, CourseSlug = "beta", Token = "t3" }, null);

        Assert.Equal(new[] { 1, 2, 3 }, CourseTokenStore.EnumerateLicenses().Select(s => s.LicenseId).OrderBy(i => i));
        Assert.Equal(2, CourseTokenStore.FindLicenseBySlug("ALPHA").LicenseId);
        Assert.Null(CourseTokenStore.FindLicenseBySlug("gamma"));

        CourseTokenStore.RemoveLicenseById(2);
        Assert.Equal(1, CourseTokenStore.FindLicenseBySlug("alpha").LicenseId);
        Assert.Equal(2, CourseTokenStore.EnumerateLicenses().Count());
    }

    [Fact]
    public void MovingTheRootTakesTheLicencesAlong()
    {
        CourseTokenStore.SaveLicense(new CourseSession { LicenseId = 4, CourseId = 9, CourseSlug = "delta", Token = "t" }, null);
        string moved = Path.Combine(root, "moved");
        CourseTokenStore.SetStoreRoot(moved);

        Assert.Equal(moved, CourseTokenStore.GetStoreRoot());
        Assert.Equal(4, CourseTokenStore.FindLicenseBySlug("delta").LicenseId);
    }

    [Fact]
    public void StoredCourseKeyDecryptsLessonFilesWholeAndBySeeking()
    {
        byte[] key = NewKey();
        CourseTokenStore.SaveLicense(new CourseSession { LicenseId = 5, CourseId = 42, CourseSlug = "course", Token = "t" }, (byte[])key.Clone());
        Assert.Null(CourseTokenStore.dsz("garvizo-spr-v1:43"));
        byte[] storedKey = CourseServerProcess.FromHex(CourseTokenStore.dsz("garvizo-spr-v1:42"));
        Assert.Equal(key, storedKey);

        byte[] plain = new byte[10000];
        new Random(1).NextBytes(plain);
        string source = Path.Combine(root, "plain.bin");
        string lesson = Path.Combine(root, "lesson.enc");
        File.WriteAllBytes(source, plain);
        LessonFileWriter.Encrypt(source, lesson, key, 4096);

        using (var stream = new EncryptedFileStream(lesson, storedKey))
        {
            Assert.Equal(plain.Length, stream.Length);
            var whole = new MemoryStream();
            stream.CopyTo(whole);
            Assert.Equal(plain, whole.ToArray());

            stream.Seek(5000, SeekOrigin.Begin);
            byte[] part = new byte[3000];
            Assert.Equal(3000, stream.Read(part, 0, part.Length));
            Assert.Equal(plain.Skip(5000).Take(3000), part);
        }

        Assert.All(storedKey, b => Assert.Equal(0, b));

        byte[] bytes = File.ReadAllBytes(lesson);
        bytes[64 + 4112 + 10] ^= 1;
        File.WriteAllBytes(lesson, bytes);
        using (var stream = new EncryptedFileStream(lesson, (byte[])key.Clone()))
        {
            byte[] first = new byte[4096];
            Assert.Equal(4096, stream.Read(first, 0, first.Length));
            Assert.Throws<CryptographicException>(() => stream.Read(first, 0, first.Length));
        }

        Array.Clear(bytes, 4, 4);
        File.WriteAllBytes(lesson, bytes);
        Assert.Throws<IOException>(() => new EncryptedFileStream(lesson, (byte[])key.Clone()));
    }
}
