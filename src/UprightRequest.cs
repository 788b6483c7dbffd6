using Mirror;

// A client asks the host to right the cart its player drives. Carries no data.
internal struct UprightRequest : NetworkMessage { }
