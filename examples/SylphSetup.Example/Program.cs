// The library's one short example, playing the setup app's part:
// dotnet run --project examples/SylphSetup.Example -- <server> <typed code> [downloaded installer]
using SylphSetup.Core;

// The code is checked before any network call, so a mistyped code never reaches the server; per
// the tests, separators and lower case such as "ab-12 c3" still pass.
if (!ClaimClient.LooksLikeCode(args[1]))
{
    Console.WriteLine("Код должен состоять из шести букв и цифр.");
    return 1;
}
ClaimResult result;
try
{
    // Only SylphSetupException is caught, since it carries a message meant for the user; per the
    // tests, a cancellation that the caller asked for is not wrapped and passes through.
    using var client = new ClaimClient(args[0]);
    result = await client.ClaimAsync(args[1]);
}
catch (SylphSetupException ex)
{
    Console.WriteLine(ex.Message);
    return 1;
}
Console.WriteLine("Устройство: " + result.DeviceName);
Console.WriteLine("Подписка: " + result.SubUrl);
Console.WriteLine("Ссылка для Happ: " + (string.IsNullOrEmpty(result.HappUrl) ? HappSetup.ImportLink(result.SubUrl) : result.HappUrl));
var found = HappSetup.LikelyPaths(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
    .FirstOrDefault(File.Exists);
Console.WriteLine(found == null ? HappSetup.ManualSteps : "Happ уже установлен: " + found);
if (args.Length > 2)
{
    using var file = File.OpenRead(args[2]);
    var head = new byte[2];
    // With throwOnEndOfStream false, a file shorter than two bytes gives a smaller read.
    // head[..read] then passes only the bytes actually read, so an empty file passes an empty
    // header, which the tests show is rejected.
    var read = file.ReadAtLeast(head, 2, throwOnEndOfStream: false);
    // The minimum size comes from the server's happ_min_bytes rather than a fixed value here.
    Console.WriteLine(HappSetup.LooksLikeInstaller(head[..read], file.Length, result.HappMinBytes)
        ? "Установщик Happ подходит."
        : "Это не установщик Happ: файл слишком мал или не программа.");
}
return 0;
