using VTCMobile_Core;

namespace VTCMobile_Core
{
	/// <summary>
	/// Undefined is 0, so an unset field of this type reads as Undefined. The same holds for
	/// TripState.
	/// </summary>
	public enum TripCancellationCause {
		Undefined,				// Undertermined
		DispatchUnavailable,	// Toutes les centrales sont occupées
		NotConfirmed,			// Voyageur n'a pas confirmé au bout de 5 minutes
		CancelledByTraveler,	// Annulation voyageur
		CancelledByDriver,		// Annulation chauffeur (ne prend pas
		TechnicalError			// Erreur technique. En pratique, ce n'est pas transmis au serveur, côte chauffeur, le BookingState passe directement à TripState.Undefined
	}

	public enum TripState {
		Undefined,
		NotStarted,
		Coming,
		Waiting,
		Running,
		Finished,
		Validation,
		Cancelled
	}
}
