-- The payments database on PostgreSQL: the tables the EF Core model and the Dapper SQL use, the
-- procedure that numbers transactions, and the settings one merchant needs to take payments.
-- Run it on a new, empty database.

CREATE SCHEMA "Payments";
CREATE SCHEMA "Gateway";
CREATE SCHEMA "Settings";

CREATE TABLE "Settings"."Merchant" (
    "Id" uuid PRIMARY KEY,
    "Name" text NOT NULL,
    "Code" text NOT NULL UNIQUE,
    "FullName" text NOT NULL,
    "Url" text NOT NULL,
    "AuthorizedSignature" text NOT NULL,
    "Phone" text NOT NULL,
    "Email" text NOT NULL,
    "Address" text NOT NULL,
    "ReceiptImagePath" text NOT NULL,
    "ReceiptTemplateRequired" boolean NOT NULL,
    "IsDeleted" boolean NOT NULL,
    "PaymentProviderFailureWindow" integer NOT NULL,
    "PaymentProviderBase" boolean NOT NULL,
    "RevenueItemPaymentProviderBase" boolean NOT NULL
);

CREATE TABLE "Settings"."PaymentProvider" (
    "Id" uuid PRIMARY KEY,
    "Name" varchar(255) NOT NULL,
    "BaseAddress" varchar(255) NOT NULL,
    "BaseAddressMethod" varchar(50) NOT NULL,
    "MerchantId" uuid NOT NULL REFERENCES "Settings"."Merchant" ("Id"),
    "BankCode" varchar(20) NOT NULL,
    "BankName" varchar(255) NOT NULL,
    "BranchCode" varchar(20) NOT NULL,
    "BranchName" varchar(255) NOT NULL,
    "PaymentProviderCode" text NOT NULL,
    "ChannelCode" text NOT NULL,
    "IsActive" boolean NOT NULL
);

CREATE TABLE "Settings"."MerchantPaymentProvider" (
    "Id" uuid PRIMARY KEY,
    "AgencyCode" varchar(255) NOT NULL,
    "RevenueCode" varchar(255),
    "PaymentProviderId" uuid NOT NULL REFERENCES "Settings"."PaymentProvider" ("Id"),
    "IsActive" boolean NOT NULL,
    "IncludeAllRevenue" boolean NOT NULL
);

-- NOT NULL where TransactionLogConfiguration marks a property required. Amounts keep two decimals,
-- as the gateway's amounts are compared digit by digit.
CREATE TABLE "Payments"."TransactionLogs" (
    "TransactionReferenceNumber" varchar(255) PRIMARY KEY,
    "Id" uuid NOT NULL,
    "PaymentReferenceNumber" varchar(255),
    "AssessmentNumber" varchar(255),
    "PayerUtin" varchar(255),
    "ReceiptNumber" varchar(255),
    "Surname" varchar(255) NOT NULL,
    "OtherNames" varchar(255),
    "Address" varchar(255) NOT NULL,
    "Email" varchar(255) NOT NULL,
    "PhoneNumber" varchar(20) NOT NULL,
    "AgencyName" varchar(255) NOT NULL,
    "AgencyCode" varchar(50) NOT NULL,
    "RevenueName" varchar(255) NOT NULL,
    "RevenueCode" varchar(50) NOT NULL,
    "AssessedAmount" numeric(18, 2),
    "AmountPaid" numeric(18, 2),
    "PaymentPeriod" varchar(100),
    "PaymentGateWay" varchar(255) NOT NULL,
    "CountryName" varchar(255) NOT NULL,
    "StateName" varchar(255) NOT NULL,
    "City" varchar(255),
    "Area" varchar(255),
    "LGA" varchar(255),
    "AllowPartPayment" boolean NOT NULL,
    "TransactionSuccessful" boolean,
    "TransactionStatusMessage" varchar(255),
    "TransactionStatusCode" varchar(50),
    "PaymentGateWayJsonResponse" text,
    "DateCreated" timestamp NOT NULL,
    "ReemsUploadStatus" boolean NOT NULL,
    "MerchantCode" varchar(50),
    "PayerType" varchar(50),
    "IsMailSent" boolean NOT NULL,
    "HasAssessRepoUpdated" boolean NOT NULL,
    "SignaturePath" varchar(255)
);

CREATE TABLE "Gateway"."PaymentTransactionLogs" (
    "Id" uuid PRIMARY KEY,
    "CreatedOn" timestamp NOT NULL,
    "PaymentProviderId" uuid NOT NULL REFERENCES "Settings"."PaymentProvider" ("Id"),
    "TransactionReferenceNumber" varchar(255) NOT NULL REFERENCES "Payments"."TransactionLogs" ("TransactionReferenceNumber"),
    "TransactionStatus" boolean NOT NULL,
    "Amount" numeric(18, 2) NOT NULL,
    "PaymentProviderName" varchar(255) NOT NULL,
    "PaymentProviderIndex" integer NOT NULL
);

CREATE TABLE "Gateway"."PaymentGatewayFailureLogs" (
    "Id" uuid PRIMARY KEY,
    "LastUpdatedOn" timestamp NOT NULL,
    "PaymentProviderId" uuid NOT NULL REFERENCES "Settings"."PaymentProvider" ("Id"),
    "PaymentProviderName" varchar(255) NOT NULL,
    "FailureCount" integer NOT NULL
);

CREATE TABLE "Gateway"."PaymentProviderRevenueMapping" (
    "Id" uuid PRIMARY KEY,
    "IsActive" boolean NOT NULL,
    "CreatedOn" timestamp NOT NULL,
    "PaymentProviderId" uuid NOT NULL REFERENCES "Settings"."PaymentProvider" ("Id"),
    "MerchantId" uuid NOT NULL REFERENCES "Settings"."Merchant" ("Id"),
    "RevenueCode" varchar(255) NOT NULL
);

CREATE TABLE "Audit" (
    "Id" uuid PRIMARY KEY,
    "UserId" text NOT NULL,
    "Type" text NOT NULL,
    "TableName" text NOT NULL,
    "DateTime" timestamp NOT NULL,
    "OldValues" text,
    "NewValues" text,
    "AffectedColumns" text,
    "PrimaryKey" text NOT NULL
);

CREATE TABLE outbox_messages (
    "Id" uuid PRIMARY KEY,
    "OccurredOnUtc" timestamp NOT NULL,
    "Type" text NOT NULL,
    "Content" jsonb NOT NULL,
    "ProcessedOnUtc" timestamp,
    "Error" text
);

-- A new transaction reference in "ErrMsg": merchant code, year, then a running number.
CREATE SEQUENCE "Payments"."TransactionReferenceNumbers";

CREATE PROCEDURE "Payments"."GenerateUniqueTransRefNo"("MerchantCode" text, "Year" text, INOUT "ErrMsg" text, INOUT "ErrId" integer)
LANGUAGE plpgsql
AS $$
BEGIN
    "ErrMsg" := "MerchantCode" || "Year" || lpad(nextval('"Payments"."TransactionReferenceNumbers"')::text, 8, '0');
    "ErrId" := 0;
END;
$$;

-- The merchant of AppSettings:MerchantCode, routed by PaymentProviderBase, and its gateway.
INSERT INTO "Settings"."Merchant" ("Id", "Name", "Code", "FullName", "Url", "AuthorizedSignature", "Phone", "Email",
    "Address", "ReceiptImagePath", "ReceiptTemplateRequired", "IsDeleted", "PaymentProviderFailureWindow",
    "PaymentProviderBase", "RevenueItemPaymentProviderBase")
VALUES ('6f1c2a4e-3b7d-4c1a-9e2f-5d8b0a7c1e01', 'Demo State', 'DEMO', 'Demo State Internal Revenue Service',
    'demo-state.example', '', '+234 800 000 0000', 'payments@demo-state.example', '1 Revenue Way, Demo City', '',
    false, false, 2, true, false);

INSERT INTO "Settings"."PaymentProvider" ("Id", "Name", "BaseAddress", "BaseAddressMethod", "MerchantId", "BankCode",
    "BankName", "BranchCode", "BranchName", "PaymentProviderCode", "ChannelCode", "IsActive")
VALUES ('0b3e5c7a-1d2f-4a6b-8c9d-7e1f2a3b4c02', 'ElvelixPaymentSwitch', 'http://localhost:5090/', 'api/Payments/Initialize',
    '6f1c2a4e-3b7d-4c1a-9e2f-5d8b0a7c1e01', '058', 'Demo Bank', '0581', 'Demo Bank Head Office', 'ELVX1', 'WEB', true);
