/*
 * Contract for showing a desktop notification with a title and a message.
 */
namespace Dalsavan.Desktop.Services;

public interface INotificationService
{
    Task ShowAsync(string title, string message);
}
