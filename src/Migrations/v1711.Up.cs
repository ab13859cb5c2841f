/*
 * Builds a database schema as an Entity Framework Core migration whose Up step creates fifteen
 * tables covering classes, students, staff, terms, fee scales, fee orders with detail and monthly
 * breakdowns, payments, refunds, discounts, retainer balances and stored tokens. Each CreateTable
 * call sets every column's type, length limit and nullability in its column lambda, and its
 * constraints lambda declares only a primary key. No foreign keys or indexes are declared, so
 * columns such as student, classes, term or feeorder are plain strings the database never checks
 * against another table. wkey is required in every table except Token, and organ is required
 * wherever it appears except in Grade.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace app.Migrations
{
    public partial class v1711 : Migration {
        /// <summary>
        /// EF Core runs Up when this migration is applied, issuing the CreateTable calls in the
        /// order written. No table here refers to another through a constraint, so that order could
        /// change without breaking creation. Every id column is a required string of up to 50
        /// characters, and nothing asks the database to generate it, so each insert must supply its
        /// own key.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Classes requires grade, name, organ and wkey, each up to 50 characters, and allows
            // remarks up to 1000. The int columns sort and state are non-null, so every row
            // carries a number in both, even if it is zero.
            migrationBuilder.CreateTable(
                name: "Classes",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    grade = table.Column<string>(maxLength: 50, nullable: false),
                    name = table.Column<string>(maxLength: 50, nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    remarks = table.Column<string>(maxLength: 1000, nullable: true),
                    sort = table.Column<int>(nullable: false),
                    state = table.Column<int>(nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Declares id as the key under the constraint name PK_Classes, which a later
                    // migration must use if it drops or changes this key.
                    table.PrimaryKey("PK_Classes", x => x.id);
                });

            // Discount pairs two long columns, create and verify, with optional createsid and
            // verifysid strings, and holds a double quotiety plus int mode, state and times. It
            // keeps a required student string and optional studentid and studentname copies, so
            // changing a name in Student leaves existing Discount rows as they were unless code
            // updates both.
            migrationBuilder.CreateTable(
                name: "Discount",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    create = table.Column<long>(nullable: false),
                    createsid = table.Column<string>(maxLength: 50, nullable: true),
                    feescale = table.Column<string>(maxLength: 50, nullable: true),
                    mode = table.Column<int>(nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    quotiety = table.Column<double>(nullable: false),
                    reasons = table.Column<string>(maxLength: 500, nullable: true),
                    state = table.Column<int>(nullable: false),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    studentid = table.Column<string>(maxLength: 50, nullable: true),
                    studentname = table.Column<string>(maxLength: 50, nullable: true),
                    times = table.Column<int>(nullable: false),
                    verify = table.Column<long>(nullable: false),
                    verifysid = table.Column<string>(maxLength: 50, nullable: true),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Single-column key on id, so two discounts cannot share an id.
                    table.PrimaryKey("PK_Discount", x => x.id);
                });

            // Entrance links a student and a class to a required term, all as plain strings. Here
            // student and classes may be null while term and organ may not, so a row can exist for
            // a term before either is set. entertime is stored as text of up to 50 characters
            // rather than as a number.
            migrationBuilder.CreateTable(
                name: "Entrance",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    classes = table.Column<string>(maxLength: 50, nullable: true),
                    create = table.Column<long>(nullable: false),
                    entertime = table.Column<string>(maxLength: 50, nullable: true),
                    islock = table.Column<int>(nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    student = table.Column<string>(maxLength: 50, nullable: true),
                    term = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Key on id only, so nothing prevents two Entrance rows with the same student
                    // and term.
                    table.PrimaryKey("PK_Entrance", x => x.id);
                });

            // FeeOrder keeps fullprice, discount and paid as separate double columns, along with
            // int ispay, monthly and pushstate flags and optional payid and pushreturn text. The
            // schema does not relate paid to fullprice or discount, so any balance between them
            // depends entirely on the code that writes the row.
            migrationBuilder.CreateTable(
                name: "FeeOrder",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    classes = table.Column<string>(maxLength: 50, nullable: false),
                    content = table.Column<string>(maxLength: 200, nullable: true),
                    create = table.Column<long>(nullable: false),
                    discount = table.Column<double>(nullable: false),
                    fullprice = table.Column<double>(nullable: false),
                    ispay = table.Column<int>(nullable: false),
                    monthly = table.Column<int>(nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    paid = table.Column<double>(nullable: false),
                    payid = table.Column<string>(maxLength: 50, nullable: true),
                    pushreturn = table.Column<string>(maxLength: 500, nullable: true),
                    pushstate = table.Column<int>(nullable: false),
                    remarks = table.Column<string>(maxLength: 500, nullable: true),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    term = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Key on id; FeeOrderDetail and FeeOrderMonthly point back at this value
                    // through their own string columns.
                    table.PrimaryKey("PK_FeeOrder", x => x.id);
                });

            // Each FeeOrderDetail row names its order through the required feeorder string and
            // also repeats student, classes, term, organ and feescale, plus feescalename text, so
            // it can be read without joining other tables. price, count, amount and discount are
            // independent doubles; a price of 300 and a count of 2 do not force an amount of 600
            // here. begintime and endtime are text of up to 50 characters.
            migrationBuilder.CreateTable(
                name: "FeeOrderDetail",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    amount = table.Column<double>(nullable: false),
                    begintime = table.Column<string>(maxLength: 50, nullable: true),
                    classes = table.Column<string>(maxLength: 50, nullable: false),
                    count = table.Column<double>(nullable: false),
                    discount = table.Column<double>(nullable: false),
                    discountid = table.Column<string>(maxLength: 50, nullable: true),
                    endtime = table.Column<string>(maxLength: 50, nullable: true),
                    feeorder = table.Column<string>(maxLength: 50, nullable: false),
                    feescale = table.Column<string>(maxLength: 50, nullable: false),
                    feescalename = table.Column<string>(maxLength: 50, nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    price = table.Column<double>(nullable: false),
                    remark = table.Column<string>(maxLength: 100, nullable: true),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    term = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Key on id, which FeeOrderMonthly references through its required detailid
                    // column.
                    table.PrimaryKey("PK_FeeOrderDetail", x => x.id);
                });

            // FeeOrderMonthly refers back through required orderid and detailid strings and
            // spreads a charge across int year and month columns. Any int is accepted in either,
            // so a month of 0 or 13 is stored as given unless code rejects it. sid is a required
            // string, and islock is an int flag.
            migrationBuilder.CreateTable(
                name: "FeeOrderMonthly",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    amount = table.Column<double>(nullable: false),
                    count = table.Column<double>(nullable: false),
                    create = table.Column<long>(nullable: false),
                    detailid = table.Column<string>(maxLength: 50, nullable: false),
                    feescale = table.Column<string>(maxLength: 50, nullable: false),
                    islock = table.Column<int>(nullable: false),
                    month = table.Column<int>(nullable: false),
                    orderid = table.Column<string>(maxLength: 50, nullable: false),
                    price = table.Column<double>(nullable: false),
                    sid = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false),
                    year = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    // Key on id only; several monthly rows may carry the same orderid, detailid,
                    // year and month.
                    table.PrimaryKey("PK_FeeOrderMonthly", x => x.id);
                });

            // FeeScale defines a named charge with a double price, optional feenumber and remarks,
            // and an int state. Other tables' feescale strings are not checked against this id, so
            // deleting a FeeScale row leaves rows that name it unchanged.
            migrationBuilder.CreateTable(
                name: "FeeScale",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    feenumber = table.Column<string>(maxLength: 50, nullable: true),
                    name = table.Column<string>(maxLength: 50, nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    price = table.Column<double>(nullable: false),
                    remarks = table.Column<string>(maxLength: 500, nullable: true),
                    state = table.Column<int>(nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Key on id, the value other tables store in their feescale columns.
                    table.PrimaryKey("PK_FeeScale", x => x.id);
                });

            // Grade is the only table here whose organ may be null. grade and classes are optional
            // too, while term and wkey are required, so a row can record a term with no grade or
            // class yet.
            migrationBuilder.CreateTable(
                name: "Grade",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    classes = table.Column<string>(maxLength: 50, nullable: true),
                    create = table.Column<long>(nullable: false),
                    grade = table.Column<string>(maxLength: 50, nullable: true),
                    organ = table.Column<string>(maxLength: 50, nullable: true),
                    term = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Key on id alone, so nothing makes one term and class pair unique.
                    table.PrimaryKey("PK_Grade", x => x.id);
                });

            // Pay stores amount and payamount as separate doubles, create, paytime and ticket as
            // longs, an int payway, and optional from, fromid, payee, payid and payorder strings.
            // from is an SQL keyword; EF Core providers quote identifiers in the SQL they
            // generate, but hand-written SQL against this table must quote it as well.
            migrationBuilder.CreateTable(
                name: "Pay",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    amount = table.Column<double>(nullable: false),
                    create = table.Column<long>(nullable: false),
                    from = table.Column<string>(maxLength: 50, nullable: true),
                    fromid = table.Column<string>(maxLength: 50, nullable: true),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    payamount = table.Column<double>(nullable: false),
                    payee = table.Column<string>(maxLength: 50, nullable: true),
                    payid = table.Column<string>(maxLength: 50, nullable: true),
                    payorder = table.Column<string>(maxLength: 50, nullable: true),
                    paytime = table.Column<long>(nullable: false),
                    payway = table.Column<int>(nullable: false),
                    remarks = table.Column<string>(maxLength: 500, nullable: true),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    ticket = table.Column<long>(nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Key on id; FeeOrder and RetainerFee also have a payid string, which the
                    // schema does not tie to this table.
                    table.PrimaryKey("PK_Pay", x => x.id);
                });

            // Refund shares Discount's review columns create, createsid, verify, verifysid and
            // state, but records a double amount and count against an optional feescale and
            // feescalename in place of quotiety, mode and times.
            migrationBuilder.CreateTable(
                name: "Refund",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    amount = table.Column<double>(nullable: false),
                    count = table.Column<double>(nullable: false),
                    create = table.Column<long>(nullable: false),
                    createsid = table.Column<string>(maxLength: 50, nullable: true),
                    feescale = table.Column<string>(maxLength: 50, nullable: true),
                    feescalename = table.Column<string>(maxLength: 50, nullable: true),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    reasons = table.Column<string>(maxLength: 500, nullable: true),
                    state = table.Column<int>(nullable: false),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    verify = table.Column<long>(nullable: false),
                    verifysid = table.Column<string>(maxLength: 50, nullable: true),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Key on id only, so the same student and feescale may appear in many refund
                    // rows.
                    table.PrimaryKey("PK_Refund", x => x.id);
                });

            // RetainerFee stores both an amount and a balance double for one student, plus int
            // type and ispay flags and longs create, update and paytime. The database holds
            // balance independently, so any rule linking it to amount is kept only by the code
            // that writes these rows.
            migrationBuilder.CreateTable(
                name: "RetainerFee",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    amount = table.Column<double>(nullable: false),
                    balance = table.Column<double>(nullable: false),
                    create = table.Column<long>(nullable: false),
                    ispay = table.Column<int>(nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    payid = table.Column<string>(maxLength: 50, nullable: true),
                    paytime = table.Column<long>(nullable: false),
                    purpose = table.Column<string>(maxLength: 50, nullable: true),
                    remarks = table.Column<string>(maxLength: 500, nullable: true),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    type = table.Column<int>(nullable: false),
                    update = table.Column<long>(nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Key on id; a student may have several RetainerFee rows, since student is not
                    // unique.
                    table.PrimaryKey("PK_RetainerFee", x => x.id);
                });

            // Staff carries an int del column and an optional avatar of up to 150 characters, as
            // Student does. Here type is an optional string, whereas RetainerFee's type is a
            // required int, so the same column name means different types in the two tables.
            migrationBuilder.CreateTable(
                name: "Staff",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    avatar = table.Column<string>(maxLength: 150, nullable: true),
                    del = table.Column<int>(nullable: false),
                    name = table.Column<string>(maxLength: 50, nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    position = table.Column<string>(maxLength: 50, nullable: true),
                    sex = table.Column<int>(nullable: false),
                    type = table.Column<string>(maxLength: 50, nullable: true),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Key on id only; names are not unique, so two staff members with the same
                    // name are both stored.
                    table.PrimaryKey("PK_Staff", x => x.id);
                });

            // Student stores a birthday as three non-null ints, birthdayyear, birthdaymonth and
            // birthdayday, so even an unknown date needs a number in each, and nothing checks that
            // they form a real date. name, idnumber, parentname1, parentname2 and both telnumber
            // columns are limited to 20 characters, shorter than the 50 used for names elsewhere;
            // relationship1 and relationship2 allow 30.
            migrationBuilder.CreateTable(
                name: "Student",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    avatar = table.Column<string>(maxLength: 150, nullable: true),
                    birthdayday = table.Column<int>(nullable: false),
                    birthdaymonth = table.Column<int>(nullable: false),
                    birthdayyear = table.Column<int>(nullable: false),
                    classes = table.Column<string>(maxLength: 50, nullable: true),
                    del = table.Column<int>(nullable: false),
                    enrollmentyear = table.Column<int>(nullable: false),
                    idnumber = table.Column<string>(maxLength: 20, nullable: true),
                    islock = table.Column<int>(nullable: false),
                    name = table.Column<string>(maxLength: 20, nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    parentname1 = table.Column<string>(maxLength: 20, nullable: true),
                    parentname2 = table.Column<string>(maxLength: 20, nullable: true),
                    pinying = table.Column<string>(maxLength: 50, nullable: true),
                    relationship1 = table.Column<string>(maxLength: 30, nullable: true),
                    relationship2 = table.Column<string>(maxLength: 30, nullable: true),
                    remarks = table.Column<string>(maxLength: 1000, nullable: true),
                    sex = table.Column<int>(nullable: false),
                    state = table.Column<int>(nullable: false),
                    studentid = table.Column<string>(maxLength: 50, nullable: true),
                    telnumber1 = table.Column<string>(maxLength: 20, nullable: true),
                    telnumber2 = table.Column<string>(maxLength: 20, nullable: true),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Key on id; studentid is a separate optional string with no uniqueness rule,
                    // so two students may share it.
                    table.PrimaryKey("PK_Student", x => x.id);
                });

            // Term identifies a period by two ints, year and term, and has no organ column.
            // Nothing here makes the year and term pair unique, so two rows with the same values
            // are both accepted.
            migrationBuilder.CreateTable(
                name: "Term",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    create = table.Column<long>(nullable: false),
                    remarks = table.Column<string>(maxLength: 1000, nullable: true),
                    state = table.Column<int>(nullable: false),
                    term = table.Column<int>(nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false),
                    year = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    // Key on id; Entrance, FeeOrder, FeeOrderDetail and Grade store this value in
                    // their required term column.
                    table.PrimaryKey("PK_Term", x => x.id);
                });

            // Token is the only table keyed by a column named key rather than id. It is also the
            // only one whose wkey may be null, and it has no organ column. token text may reach
            // 1000 characters, https is an int, and update is a long. key and update are SQL
            // keywords, so hand-written SQL must quote them.
            migrationBuilder.CreateTable(
                name: "Token",
                columns: table => new
                {
                    key = table.Column<string>(maxLength: 50, nullable: false),
                    https = table.Column<int>(nullable: false),
                    token = table.Column<string>(maxLength: 1000, nullable: true),
                    update = table.Column<long>(nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    // Keys Token on key, so a second insert with an existing key fails; storing a
                    // new token under an existing key needs an update instead of an insert.
                    table.PrimaryKey("PK_Token", x => x.key);
                });
        }
    }
}
