namespace Symero.Apart.Domain.KYC;

// The enums have no named members.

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
