/*
 * Defines selectable rendering styles and the fixed catalog of them. Each StyleOption carries an
 * id, a display title, an English prompt text and a description, plus an observable Preview bitmap
 * and selection flag for the UI. Its preview URI is derived from the id as an embedded asset path,
 * so every id needs a matching .jpg under Assets/Styles. Create builds fresh instances on each
 * call, so selection state is not shared between callers, and FindById looks a style up by id
 * ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorleVex.Models;

public partial class StyleOption : ObservableObject
{
    private static readonly string AssetRoot = $"avares://{typeof(StyleOption).Assembly.GetName().Name}/Assets/Styles/";

    /// <summary>
    /// The constructor does not load it; it stays null until something assigns a decoded bitmap,
    /// and the generated property then raises change notification.
    /// </summary>
    [ObservableProperty]
    private Bitmap? _preview;

    /// <summary>
    /// Generated observable property, so a bound view can highlight the chosen style.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public StyleOption(string id, string title, string prompt, string description = "")
    {
        Id = id;
        Title = title;
        Prompt = prompt;
        Description = description;
        // new Uri throws UriFormatException if the combined string is not a valid absolute URI.
        PreviewUri = new Uri(AssetRoot + id + ".jpg");
    }

    public string Id { get; }
    public string Title { get; }
    public string Prompt { get; }
    public string Description { get; }
    public Uri PreviewUri { get; }
}

public static class StyleCatalog
{
    /// <summary>
    /// Returns twelve styles in display order; the array is new on every call, so callers may
    /// change selection or previews freely.
    /// </summary>
    public static StyleOption[] Create() =>
    [
        new(
            "pencil-sketch",
            "Карандашный скетч",
            "Highly detailed pencil sketch, graphite drawing, realistic shading, hatching techniques, sketchbook page",
            "Детальный карандашный рисунок с реалистичной штриховкой, как на странице скетчбука."),
        new(
            "watercolor",
            "Акварель",
            "Watercolor illustration, delicate wash technique, pastel color palette, soft edges, artistic splashes",
            "Акварельная иллюстрация с мягкими размывками, пастельной палитрой и художественными брызгами."),
        new(
            "oil-painting",
            "Масляная живопись",
            "Oil painting style, Renaissance portrait, classical art, impasto technique, visible brushstrokes",
            "Классическая масляная живопись с импасто, видимыми мазками и духом Ренессанса."),
        new(
            "claymation",
            "Пластилиновая анимация",
            "Claymation style, Wallace and Gromit aesthetic, stop-motion animation look, colorful playdough material, fingerprint textures, macro photography, cute and funny atmosphere, studio lighting.",
            "Пластилиновая stop-motion анимация с фактурой пластилина и тёплым студийным светом."),
        new(
            "papercraft",
            "Бумажная аппликация",
            "Layered papercraft, papercut art, 3D origami aesthetic, intricate paper layers, soft ambient drop shadows",
            "Многослойная бумажная аппликация с объёмными слоями и мягкими тенями."),
        new(
            "cartoon-3d",
            "Дисней и Пиксар",
            "3D Cartoon style, Pixar animation aesthetic, Disney character, Octane Render, soft lighting",
            "Трёхмерный мультфильм в духе Pixar и Disney с мягким освещением и выразительными персонажами."),
        new(
            "comics",
            "Комиксы",
            "Comic book art, Marvel/DC aesthetic, dramatic shadows, heavy inking, graphic novel",
            "Рисунок в стиле комиксов Marvel и DC с драматичными тенями и жирной обводкой."),
        new(
            "anime",
            "Аниме",
            "Anime style, Studio Ghibli aesthetic, 2D animation, vibrant colors, anime character",
            "Аниме в эстетике Studio Ghibli: яркие цвета и рисованная 2D-анимация."),
        new(
            "gta",
            "Стиль GTA",
            "Grand Theft Auto cover art style, GTA V loading screen aesthetic, cel-shaded 2D art, vibrant colors, harsh sunlight, thick black outlines, palm trees background.",
            "Обложка в стиле GTA V: cel-shading, яркое солнце, толстые чёрные контуры и пальмы."),
        new(
            "pop-art",
            "Поп-Арт",
            "Pop-Art style, Roy Lichtenstein aesthetic, vintage comic book art, halftone dots, thick black outlines, bold magenta and yellow colors, retro graphic design.",
            "Поп-арт в духе Роя Лихтенштейна: растровые точки, жирные контуры и смелые цвета."),
        new(
            "ussr",
            "Стиль СССР",
            "Soviet Retro style, 1970s USSR aesthetic, analog photography, Svema film look, vintage color grading, nostalgic atmosphere, natural sunlight, slight film grain.",
            "Советская ретро-фотография 1970-х: плёнка «Свема», винтажная цветокоррекция и лёгкое зерно."),
        new(
            "gothic",
            "Готический стиль",
            "Preserve the house's architecture and camera position completely. Just change the image style. Gothic aesthetic, Dark Fantasy, Victorian gothic fashion, black lace, foggy graveyard background, moonlight, moody and dark cinematic lighting.",
            "Тёмная готическая фэнтези-эстетика: викторианское кружево, туманное кладбище и лунный свет.")
    ];

    /// <summary>
    /// Null, empty or whitespace ids return null without scanning; otherwise the first style whose
    /// Id matches ignoring case wins, so "Watercolor" finds "watercolor", and an unknown id also
    /// returns null.
    /// </summary>
    public static StyleOption? FindById(IEnumerable<StyleOption> styles, string? id) =>
        string.IsNullOrWhiteSpace(id)
            ? null
            : styles.FirstOrDefault(style => string.Equals(style.Id, id, StringComparison.OrdinalIgnoreCase));
}
