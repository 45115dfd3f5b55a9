-- Tables of the server's SQLite database: the same as the CLI's quickstart schema.
CREATE TABLE IF NOT EXISTS "Tenants" (
    "Id" TEXT PRIMARY KEY,
    "Name" TEXT NOT NULL,
    "Email" TEXT NOT NULL,
    "Subdomain" TEXT NOT NULL,
    "IsVerified" INTEGER NOT NULL DEFAULT 0,
    "IsActive" INTEGER NOT NULL DEFAULT 0,
    "VerificationToken" TEXT,
    "VerificationTokenExpiry" TEXT,
    "CreatedAt" TEXT NOT NULL DEFAULT (datetime('now')),
    "UpdatedAt" TEXT NOT NULL DEFAULT (datetime('now'))
);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_Tenants_Email" ON "Tenants" ("Email");
CREATE UNIQUE INDEX IF NOT EXISTS "IX_Tenants_Subdomain" ON "Tenants" ("Subdomain");

CREATE TABLE IF NOT EXISTS "Users" (
    "Id" TEXT PRIMARY KEY,
    "TenantId" TEXT NOT NULL,
    "Email" TEXT NOT NULL,
    "PasswordHash" TEXT NOT NULL,
    "FirstName" TEXT NOT NULL,
    "LastName" TEXT NOT NULL,
    "ProfilePicture" TEXT,
    "EmailVerified" INTEGER NOT NULL DEFAULT 0,
    "IsActive" INTEGER NOT NULL DEFAULT 1,
    "CreatedAt" TEXT NOT NULL DEFAULT (datetime('now')),
    "UpdatedAt" TEXT NOT NULL DEFAULT (datetime('now')),
    FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id") ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS "IX_Users_TenantId" ON "Users" ("TenantId");
CREATE UNIQUE INDEX IF NOT EXISTS "IX_Users_TenantId_Email" ON "Users" ("TenantId", "Email");

CREATE TABLE IF NOT EXISTS "ClientCredentials" (
    "Id" TEXT PRIMARY KEY,
    "TenantId" TEXT NOT NULL,
    "ClientId" TEXT NOT NULL,
    "ClientSecretHash" TEXT NOT NULL,
    "Name" TEXT NOT NULL,
    "Description" TEXT,
    "IsActive" INTEGER NOT NULL DEFAULT 1,
    "CreatedAt" TEXT NOT NULL DEFAULT (datetime('now')),
    "LastUsedAt" TEXT,
    "RevokedAt" TEXT,
    FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id") ON DELETE CASCADE
);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_ClientCredentials_ClientId" ON "ClientCredentials" ("ClientId");
CREATE INDEX IF NOT EXISTS "IX_ClientCredentials_TenantId" ON "ClientCredentials" ("TenantId");

CREATE TABLE IF NOT EXISTS "AuthorizationCodes" (
    "Id" TEXT PRIMARY KEY,
    "Code" TEXT NOT NULL,
    "TenantId" TEXT NOT NULL,
    "ClientId" TEXT NOT NULL,
    "UserId" TEXT,
    "RedirectUri" TEXT NOT NULL,
    "Scope" TEXT,
    "State" TEXT,
    "CodeChallenge" TEXT,
    "CodeChallengeMethod" TEXT,
    "Nonce" TEXT,
    "ExpiresAt" TEXT NOT NULL,
    "IsUsed" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL DEFAULT (datetime('now')),
    FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id") ON DELETE CASCADE,
    FOREIGN KEY ("UserId") REFERENCES "Users" ("Id") ON DELETE SET NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_AuthorizationCodes_Code" ON "AuthorizationCodes" ("Code");

CREATE TABLE IF NOT EXISTS "RefreshTokens" (
    "Id" TEXT PRIMARY KEY,
    "TenantId" TEXT NOT NULL,
    "UserId" TEXT NOT NULL,
    "ClientId" TEXT,
    "Token" TEXT NOT NULL,
    "ExpiresAt" TEXT NOT NULL,
    "CreatedAt" TEXT NOT NULL DEFAULT (datetime('now')),
    "IsRevoked" INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id") ON DELETE CASCADE,
    FOREIGN KEY ("UserId") REFERENCES "Users" ("Id") ON DELETE CASCADE
);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_RefreshTokens_Token" ON "RefreshTokens" ("Token");
