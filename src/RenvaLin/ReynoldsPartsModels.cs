namespace RenvaLin;

public interface IReynoldsPartsWriter
{
    SendReynoldsPartsResponse Send(string orderNumber, SendReynoldsPartsRequest request, CancellationToken cancellationToken);
}
