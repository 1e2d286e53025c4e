/*
 * Contract for actions that check each bus message and hold an enabled state.
 */
namespace DradeRix.Action {
    public interface iAction {
        bool Enabled { get; set; }
        void CheckCondition( iIBusMessage tIBusMessage );
    }
}
