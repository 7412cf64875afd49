// Stand-in for the game (Assembly-CSharp): the game's input flags over the engine's Input, and text localization, written from how src/ calls them.
using System;
using UnityEngine;

public static class VFInput
{
    // Set while a full-screen window covers the game; the stand-in has none of its own.
    public static bool inFullscreenGUI;

    public static Vector2 mouseMoveAxis => new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
}

// The stand-in ships the source language only, so a text is its own translation.
public static class Localization
{
    public static string Translate(string text) => text;
}
