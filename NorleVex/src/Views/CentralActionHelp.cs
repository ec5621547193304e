/*
 * Holds three fixed help entries, one per central action, each made of a key plus a Russian title
 * and body.
 */
namespace NorleVex.Views;

/// <summary>
/// Key is a short ASCII identifier kept apart from the Russian title and body, which are display
/// text.
/// </summary>
public sealed record CentralActionHelpInfo(string Key, string Title, string Body);

/// <summary>
/// Help shown once before each central action, until "Больше не показывать" is chosen.
/// </summary>
public static class CentralActionHelp
{
    /// <summary>
    /// Static readonly instances: each is created once and shared, and as records they also compare
    /// equal by value.
    /// </summary>
    public static readonly CentralActionHelpInfo CreateNew = new(
        "create_new",
        "Создать новое изображение",
        "Начните новый запрос: можно взять настройки выбранного результата (промпт, окружение, " +
        "время суток, погоду, сезон и модель) или начать с чистого листа. " +
        "Готовые результаты остаются в галерее.");

    public static readonly CentralActionHelpInfo Edit = new(
        "edit",
        "Редактирование",
        "В режиме редактирования выбранный результат становится исходным изображением. " +
        "Опишите, что изменить, при необходимости выделите области на изображении и задайте " +
        "для каждой свою инструкцию, либо выберите стиль. Правка появится в галерее под исходным результатом.");

    public static readonly CentralActionHelpInfo CreateVideo = new(
        "create_video",
        "Создать видео",
        "Из выбранного изображения будет создано короткое видео. Опишите движение камеры или " +
        "происходящее в кадре, выберите длительность и разрешение. Создание видео занимает " +
        "больше времени, чем изображение.");
}
