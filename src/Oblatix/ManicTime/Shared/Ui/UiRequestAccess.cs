/*
 * Who may send a UI request: anyone, or signed-in users only.
 */
namespace Oblatix.ManicTime.Shared.Ui;

public enum UiRequestAccess
{
    Anonymous,
    Authenticated
}
