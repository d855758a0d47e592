namespace Symero.Apart.Domain.KYC;

// The KYC tables come from the expert flow before Workers; the enums have no named members.

public enum KycType
{
}

public enum KycStatus
{
}

public enum ExpertKycType
{
}

public enum ExpertKycMarriageStatus
{
}

public enum Gender
{
}
