namespace Microsoft.HomeServer
{
}
