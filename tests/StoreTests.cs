/*
 * Unit tests pin down the JSON helper and the configuration store. The JSON test checks how values
 * are read and which inputs are rejected. The store test loads defaults from an unused temp
 * folder, then saves edited settings and reloads them to confirm they round-trip. The last test
 * covers name cleaning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CollectorHub.Tests {
  public class StoreTests {
    [Fact]
    public void JsonReadsObjectsAndRejectsOtherValues() {
      var value = Json.Object("{\"a\":{\"b\":[1,2]},\"n\":null,\"s\":\"文本\"}");
      Assert.Equal("文本", Json.Str(value, "s"));
      // A null value and a missing key both read as an empty string.
      Assert.Equal("", Json.Str(value, "n"));
      Assert.Equal("", Json.Str(value, "missing"));
      Assert.Equal("{\"b\":[1,2]}", Json.Write(Json.Obj(value["a"])));
      // Obj rejects an array, and Object rejects a top-level array, while Read still parses a
      // typed array.
      Assert.Throws<InvalidDataException>(() => Json.Obj(new object[0]));
      Assert.Throws<InvalidDataException>(() => Json.Object("[1]"));
      Assert.Equal(2, Json.Read<Dictionary<string, object>[]>("[{},{\"id\":\"x\"}]").Length);
    }

    [Fact]
    public void ConfigStoreRoundTripsAndStartsNew() {
      // The folder name is new, so Load must supply defaults without any saved data.
      var store = new ConfigStore(Path.Combine(Path.GetTempPath(), "hub-store-" + Guid.NewGuid().ToString("N")));
      var fresh = store.Load();
      Assert.Empty(fresh.Profiles);
      Assert.Null(fresh.ActiveId);
      Assert.Null(fresh.ExportDirectory);
      Assert.Equal(new[] { "csv", "json", "txt" }, fresh.ExportFormats);

      // Spaces and the tab are removed even inside the name, not just at the ends.
      var profile = ConfigStore.NewProfile("  店铺\t一号 ");
      Assert.Equal("店铺一号", profile.Name);
      Assert.NotEqual(profile.Id, ConfigStore.NewProfile("x").Id);
      fresh.Profiles.Add(profile);
      fresh.ArchivedProfiles.Add(ConfigStore.NewProfile("旧"));
      fresh.ActiveId = profile.Id;
      fresh.ExportFormats = new List<string> { "txt" };
      store.Save(fresh);
      var loaded = store.Load();
      Assert.Equal(profile.Id, loaded.Profiles[0].Id);
      Assert.Equal("旧", loaded.ArchivedProfiles[0].Name);
      Assert.Equal(profile.Id, loaded.ActiveId);
      Assert.Equal(new[] { "txt" }, loaded.ExportFormats);
      Assert.Equal(Path.Combine(store.Root, "profiles", profile.Id), store.ProfilePath(profile.Id));
      // The recursive delete only succeeds if Save created Root.
      Directory.Delete(store.Root, true);
    }

    [Fact]
    public void CleanNameCapsLengthAndFallsBack() {
      Assert.Equal("未命名浏览器", ConfigStore.CleanName(" \r\n "));
      Assert.Equal("未命名浏览器", ConfigStore.CleanName(null));
      // A 60-character name is cut to 40 characters.
      Assert.Equal(40, ConfigStore.CleanName(new string('名', 60)).Length);
    }
  }
}
