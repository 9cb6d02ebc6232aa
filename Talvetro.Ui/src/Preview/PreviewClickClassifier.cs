namespace Talvetro.Ui.Preview;
