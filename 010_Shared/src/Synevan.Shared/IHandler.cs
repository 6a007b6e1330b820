using System.Windows;

namespace Synevan.Shared
{
    /// <summary>
    /// Базовий інтерфейс для обробників анотацій
    /// </summary>
    internal interface IHandler
    {
        /// <summary>
        /// Ім'я поля
        /// </summary>
        string Property { get; }

	    /// <summary>
	    /// Власник анотації
	    /// </summary>
	    DependencyObject Target { get; }
		
		/// <summary>
		/// Подія виникає при видаленні тригера анотації
		/// </summary>
		event System.EventHandler OnDetached;
    }
}
