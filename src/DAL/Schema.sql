create table if not exists t_BAS_MaterialBarcode (
    Barcode varchar(50) primary key,
    MaterialNo varchar(50),
    BeUsed int not null default 0,
    ExpirationDate timestamp,
    UnitBarcodeWeight numeric(18, 3)
);

create table if not exists t_BAS_Buckets (
    MaterialNo varchar(50),
    BucketNo varchar(20),
    PlcBucketNo int
);

create table if not exists t_BAS_BucketStock (
    MaterialNo varchar(50),
    BucketNo varchar(20),
    Qty numeric(18, 3),
    SignedQty numeric(18, 3),
    Barcode varchar(50)
);
