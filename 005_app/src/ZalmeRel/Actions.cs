/*
 * Immutable event payload for a stage change: its event kind, the affected stage and, optionally,
 * the stage it replaced.
 */
using Synevan.Data;
using Data = Synevan.Data;
namespace ZalmeRel
{
	public class NotifyStageChangedArgs
	{
		public NotifyStageChangedArgs( EStageChangedEvent eventType, Data.Stage stage, Data.Stage oldStage = null )
		{
			EventType = eventType;
			Stage = stage;
			// Stays null when the caller passes no replaced stage.
			OldStage = oldStage;
		}

		public EStageChangedEvent EventType { get; private set; }

		public Data.Stage Stage { get; private set; }

		public Data.Stage OldStage{ get; private set; }
	}
}
