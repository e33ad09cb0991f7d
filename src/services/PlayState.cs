namespace TalreVik.Services
{
    // What the launcher's main button offers.
    public enum PlayState { Checking, Install, Update, Play, Working, Error }
}
