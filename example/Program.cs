// Starts the add-on as the game does, runs three seconds of frames and closes the game.
using System;
using UnityEngine;

public static class Program
{
    public static int Main()
    {
        Host.Start();
        Host.Run(3f);
        Transform panel = InventoryGui.instance.m_player.Find("VGA_CombatStrip");
        Console.WriteLine("Combat strip panel under the inventory window: " + (panel != null ? "built" : "missing"));
        Host.Stop();
        return 0;
    }
}
