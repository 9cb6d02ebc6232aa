namespace Talvetro.Services;
