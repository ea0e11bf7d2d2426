namespace HPConfiguration.Tests
{
}
