namespace PriteRix.Services.BackendService.Utils
{
}
