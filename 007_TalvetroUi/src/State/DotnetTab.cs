namespace Talvetro.Ui.State;
