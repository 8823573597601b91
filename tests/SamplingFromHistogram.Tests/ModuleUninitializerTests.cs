/*
 * Checks that unloading the module frees the blocks delete missed, but only after handlers added
 * later have run. It keeps one block, deletes another, adds a handler noting whether the kept
 * block is still tracked, and calls the unload method by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CrtImplementationDetails;
using Xunit;

public unsafe class ModuleUninitializerTests
{
  [Fact]
  public void UnloadReleasesTheBlocksNotDeletedAfterLaterHandlers()
  {
    var blocks = (HashSet<IntPtr>)typeof(Module1).GetField("blocks", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    var kept = (IntPtr)Module1.@new(96);
    Module1.delete(Module1.@new(8));
    bool keptLiveInLaterHandler = false;
    ModuleUninitializer._ModuleUninitializer.AddHandler((s, e) => keptLiveInLaterHandler |= blocks.Contains(kept));

    MethodInfo unload = typeof(ModuleUninitializer).GetMethod("SingletonDomainUnload", BindingFlags.NonPublic | BindingFlags.Instance);
    unload.Invoke(ModuleUninitializer._ModuleUninitializer, new object[] { null, EventArgs.Empty });

    // True only if Module1's release ran after this later handler.
    Assert.True(keptLiveInLaterHandler);
    // Released blocks leave the set, so a second unload (DomainUnload, then ProcessExit) releases none again.
    Assert.Empty(blocks);
  }
}
